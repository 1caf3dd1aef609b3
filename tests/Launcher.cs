/*
 * Runs the built launcher under mono as an isolated user and drives its windows, for xUnit tests
 * that share one HTTP server. UpdateServer starts Python's http.server on a port the OS picks and
 * reads that port from the server's first line of output. Each Launcher copies the build output
 * into a fresh temp directory and points the copied config's value elements at the server URL.
 * Start then runs the copy with HOME, XDG_CONFIG_HOME, TMPDIR and PATH redirected, and Answer and
 * PickFile use xdotool to find windows by title, click or type, and wait for them to close.
 * Dispose kills a launcher that is still running, restores both hosts files to their state at
 * construction and deletes the directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NESYSRevivalLauncher.Tests
{
    /// <summary>
    /// Tests in this collection get one UpdateServer, created before the first test and disposed
    /// after the last, and xUnit runs them one after another, so they never share the hosts files
    /// or the display at the same time.
    /// </summary>
    [CollectionDefinition("launcher")]
    public class LauncherCollection : ICollectionFixture<UpdateServer>
    {
    }

    /// <summary>
    /// Serves the stand-in update server's folder (stubs/) over HTTP on 127.0.0.1, on a free port.
    /// </summary>
    public sealed class UpdateServer : IDisposable
    {
        public readonly string Url;
        /// <summary>
        /// The directory that the URL path /NESYSRevivalProject/Program maps to, so tests can
        /// compare against version.txt and the editor exactly as they are served.
        /// </summary>
        public readonly string Folder = Path.Combine(Launcher.Root, "stubs", "NESYSRevivalProject", "Program");
        private readonly Process _process;

        public UpdateServer()
        {
            // exec replaces bash with python, so the process that Dispose kills is the server
            // itself; -u makes the port line arrive unbuffered, and port 0 lets the OS choose a
            // free port.
            _process = Process.Start(new ProcessStartInfo("bash", $"-c \"exec python3 -u -m http.server 0 --bind 127.0.0.1 --directory '{Launcher.Root}/stubs' 2> /dev/null\"")
            {
                UseShellExecute = false,
                RedirectStandardOutput = true
            });
            var port = Regex.Match(_process.StandardOutput.ReadLine(), @"port (\d+)").Groups[1].Value;
            Url = $"http://127.0.0.1:{port}/NESYSRevivalProject/Program";
        }

        public void Dispose()
        {
            _process.Kill();
        }
    }

    /// <summary>
    /// Starts a copy of the built launcher the way its user does, with its own home (the file dialog opens in its
    /// Desktop and refuses a typed path when that is missing), ApplicationData, temp and game
    /// folders, and answers its windows as a person would (xdotool on the DISPLAY). Puts HOSTS back when disposed.
    /// </summary>
    internal sealed class Launcher : IDisposable
    {
        /// <summary>
        /// Four directories above the test assembly's folder; every path here takes it as the
        /// folder that holds src and stubs.
        /// </summary>
        public static readonly string Root = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "..", "..", "..", ".."));
        /// <summary>
        /// The first entry is the file WriteHosts writes; both files are snapshotted at
        /// construction and put back by Dispose.
        /// </summary>
        public static readonly string[] HostsFiles = { "/drivers/etc/hosts", "/drivers/etc/hosts.ics" };

        /// <summary>
        /// A GUID name keeps each instance's home, config, temp and game folders apart from every
        /// other run.
        /// </summary>
        public readonly string Dir = Path.Combine(Path.GetTempPath(), "nrl-test-" + Guid.NewGuid().ToString("N"));
        public string AppData => Path.Combine(Dir, "config", "NESYSRevivalProfileEditor");
        public string Game => Path.Combine(Dir, "game");
        public string Temp => Path.Combine(Dir, "temp");
        /// <summary>
        /// Blocks until the launcher closes its standard output, which normally happens when it
        /// exits.
        /// </summary>
        public string Output => _output.Result;

        /// <summary>
        /// Captured when the instance is constructed, before a test writes anything; null records a
        /// file that did not exist, so Dispose deletes it instead of rewriting it.
        /// </summary>
        private readonly byte[][] _hosts = HostsFiles.Select(f => File.Exists(f) ? File.ReadAllBytes(f) : null).ToArray();
        private Process _process;
        private Task<string> _output;

        public Launcher(string serverUrl)
        {
            Directory.CreateDirectory(Game);
            Directory.CreateDirectory(Temp);
            Directory.CreateDirectory(Path.Combine(Dir, "config"));
            Directory.CreateDirectory(Path.Combine(Dir, "Desktop"));
            // The Debug net48 build must already exist; only the top-level files of that folder
            // are copied.
            var bin = Path.Combine(Root, "src", "bin", "Debug", "net48");
            Directory.CreateDirectory(Path.Combine(Dir, "bin"));
            foreach (var file in Directory.GetFiles(bin))
            {
                File.Copy(file, Path.Combine(Dir, "bin", Path.GetFileName(file)));
            }
            var config = Path.Combine(Dir, "bin", "NESYSRevivalLauncher.exe.config");
            // The pattern matches within a single line, so every setting value that sits on one
            // line is replaced by serverUrl, and only the copy changes.
            File.WriteAllText(config, Regex.Replace(File.ReadAllText(config), "<value>.*</value>", $"<value>{serverUrl}</value>"));
        }

        public void Start(params string[] args)
        {
            // Arguments are joined with spaces and not quoted, so an argument that contains a
            // space arrives as several.
            var start = new ProcessStartInfo("mono", string.Join(" ", new[] { Path.Combine(Dir, "bin", "NESYSRevivalLauncher.exe") }.Concat(args)))
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                WorkingDirectory = Dir
            };
            // MONO_IOMAP=all makes mono resolve paths without regard to case or backslashes.
            start.EnvironmentVariables["MONO_IOMAP"] = "all";
            start.EnvironmentVariables["HOME"] = Dir;
            start.EnvironmentVariables["XDG_CONFIG_HOME"] = Path.Combine(Dir, "config");
            start.EnvironmentVariables["TMPDIR"] = Temp;
            // The stubs folder comes first, so any program the launcher starts by name is looked
            // up there before the real PATH.
            start.EnvironmentVariables["PATH"] = Path.Combine(Root, "stubs") + ":" + Environment.GetEnvironmentVariable("PATH");
            _process = Process.Start(start);
            // Reading starts at once so the launcher cannot stall on a full pipe; Output awaits
            // this task later.
            _output = _process.StandardOutput.ReadToEndAsync();
        }

        /// <summary>Presses each button in turn, waiting for it to appear and for its window to close.</summary>
        public void Answer(params string[] buttons)
        {
            foreach (var button in buttons)
            {
                // Each button is searched for as its own X window whose title equals its text, and
                // the anchors keep "OK" from matching a longer title.
                var window = WaitForWindow("^" + button + "$");
                // Clicks 5 px inside that window.
                Xdotool($"mousemove --window {window} 5 5 click 1");
                // Moves on once that window id leaves the search results, or after about 10 s.
                WaitForClose(window, "^" + button + "$");
            }
        }

        /// <summary>Types the file's path into the "Find game*.exe" dialog's file name box and presses Return.</summary>
        public void PickFile(string path)
        {
            var window = WaitForWindow("^Find game");
            // Clicks 150 px into the "File name:" box before typing.
            Xdotool($"mousemove --window {WaitForWindow("^File name:$")} 150 5 click 1 type '{path}'");
            Xdotool("key Return");
            WaitForClose(window, "^Find game");
        }

        public int Exit()
        {
            // Fails the test if the launcher is still running after 30 s.
            Assert.True(_process.WaitForExit(30000), "the launcher did not exit");
            return _process.ExitCode;
        }

        public string WriteGameExe(string name, string serverName)
        {
            // For example, the 22-character GameServer name leaves 42 bytes of 0xFF after it; a
            // name longer than 64 bytes makes CopyTo throw.
            var bytes = Enumerable.Repeat((byte)0xFF, 0x376f5c + 64).ToArray();
            System.Text.Encoding.ASCII.GetBytes(serverName).CopyTo(bytes, 0x376f5c);
            var path = Path.Combine(Game, name);
            File.WriteAllBytes(path, bytes);
            return path;
        }

        /// <summary>An editor installed by an earlier run: the given version and the served editor, written a day ago.</summary>
        public void Install(string version, string serverFolder)
        {
            Directory.CreateDirectory(AppData);
            File.WriteAllText(Path.Combine(AppData, "version.txt"), version);
            File.Copy(Path.Combine(serverFolder, "bg4NESYSProfileEditor.exe"), Path.Combine(AppData, "app.exe"));
            // Backdating by a day means a re-download shows up as a different write time.
            File.SetLastWriteTimeUtc(Path.Combine(AppData, "app.exe"), DateTime.UtcNow.AddDays(-1));
        }

        public static void WriteHosts(params string[] lines)
        {
            // With no lines, WriteAllLines leaves an empty hosts file.
            Directory.CreateDirectory("/drivers/etc");
            File.WriteAllLines(HostsFiles[0], lines);
        }

        private string WaitForWindow(string name)
        {
            // Polls up to 150 times, 200 ms apart (about 30 s), and takes the first id the search
            // returns.
            for (var tries = 0; tries < 150; tries++)
            {
                var window = Xdotool($"search --onlyvisible --name '{name}'").Split('\n')[0];
                if (window != "")
                {
                    return window;
                }
                // Fails at once, reporting the exit code, if the launcher exits without showing
                // the window.
                Assert.False(_process.HasExited, $"the launcher exited with {(_process.HasExited ? _process.ExitCode : 0)} before showing {name}");
                Thread.Sleep(200);
            }
            throw new TimeoutException("no window " + name);
        }

        private void WaitForClose(string window, string name)
        {
            for (var tries = 0; tries < 100 && Xdotool($"search --onlyvisible --name '{name}'").Split('\n').Contains(window); tries++)
            {
                Thread.Sleep(100);
            }
        }

        private static string Xdotool(string args)
        {
            var process = Process.Start(new ProcessStartInfo("xdotool", args) { UseShellExecute = false, RedirectStandardOutput = true });
            // Trim removes the trailing newline, so a search with no hits yields "".
            var output = process.StandardOutput.ReadToEnd().Trim();
            process.WaitForExit();
            return output;
        }

        public void Dispose()
        {
            if (_process != null && !_process.HasExited)
            {
                _process.Kill();
            }
            for (var i = 0; i < HostsFiles.Length; i++)
            {
                if (_hosts[i] != null)
                {
                    File.WriteAllBytes(HostsFiles[i], _hosts[i]);
                }
                else if (File.Exists(HostsFiles[i]))
                {
                    File.Delete(HostsFiles[i]);
                }
            }
            // Deletes recursively, including the copied binaries and anything the launcher wrote.
            Directory.Delete(Dir, true);
        }
    }
}
