// Stand-in for the profile editor that the update server serves as bg4NESYSProfileEditor.exe.
// It writes the arguments it was started with to editor-args.txt in its working directory.
using System.IO;

internal static class ProfileEditor
{
    private static void Main(string[] args)
    {
        File.WriteAllText("editor-args.txt", string.Join(" ", args));
    }
}
