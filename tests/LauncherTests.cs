/*
 * Runs the launcher end to end against the shared UpdateServer and checks what it leaves behind.
 * Each test creates a Launcher, starts it with flags, answers its dialogs in the order the
 * launcher shows them, and then asserts the exit code, the files in Game and AppData, and the
 * lines of the hosts file. AssertEditorStarted confirms that the served editor ran and checks the
 * arguments it got. If a button list does not match the launcher's dialog order, WaitForWindow
 * fails after about 30 s. The tests cover utility mode, installing and updating the editor, and
 * the hosts redirect together with the first start's game setup.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using Xunit;

namespace NESYSRevivalLauncher.Tests
{
    [Collection("launcher")]
    public class LauncherTests
    {
        /// <summary>
        /// Must match the offset WriteGameExe writes the server name to.
        /// </summary>
        private const int ServerNameOffset = 0x376f5c;
        private const string GameServer = "siru4cc.battlegear.net";
        /// <summary>
        /// The exact line the launcher is expected to add to the hosts file.
        /// </summary>
        private const string Redirect = "127.0.0.1 " + GameServer + " # Necessary for operation of NESYS Revival Project";
        /// <summary>
        /// Extraction is checked by comparing the game folder's KeyManager.exe byte for byte with
        /// this copy.
        /// </summary>
        private static readonly byte[] KeyManager = File.ReadAllBytes(Path.Combine(Launcher.Root, "stubs", "NESYSKeyManager.exe"));
        private readonly UpdateServer _server;

        public LauncherTests(UpdateServer server)
        {
            _server = server;
        }

        /// <summary>
        /// Read from the served folder, so assertions follow whatever version.txt the server holds.
        /// </summary>
        private string ServedVersion => File.ReadAllText(Path.Combine(_server.Folder, "version.txt"));

        private static void AssertRestored(string gameExe)
        {
            var bytes = File.ReadAllBytes(gameExe);
            // A restored file has GameServer followed by a NUL at the offset: 22 characters plus
            // the terminator, leaving 41 of the 64 trailing bytes.
            Assert.Equal(GameServer + "\0", Encoding.ASCII.GetString(bytes, ServerNameOffset, GameServer.Length + 1));
            // Those remaining bytes must still be 0xFF, so the restore writes nothing beyond the
            // name and its terminator.
            Assert.All(bytes.Skip(ServerNameOffset + GameServer.Length + 1), b => Assert.Equal(0xFF, b));
        }

        /// <summary>The launcher may exit before the editor it started has written its arguments: waits for them.</summary>
        private static void AssertEditorStarted(Launcher launcher, string args)
        {
            var file = Path.Combine(launcher.AppData, "editor-args.txt");
            // Polls for up to 10 s until the file exists and is non-empty, since the editor writes
            // it only after starting.
            for (var tries = 0; tries < 100 && !(File.Exists(file) && new FileInfo(file).Length > 0); tries++)
            {
                Thread.Sleep(100);
            }
            // The editor writes to its working directory, so finding the file in AppData also
            // checks where it was started; Start("-x") must produce
            // "<Dir>/bin/NESYSRevivalLauncher.exe -x".
            Assert.Equal(Path.Combine(launcher.Dir, "bin", "NESYSRevivalLauncher.exe") + args, File.ReadAllText(file));
        }

        // Utility mode

        [Fact]
        public void UtilityModeExtractsKeyManagerOverAnExistingOne()
        {
            using (var launcher = new Launcher(_server.Url))
            {
                var game = launcher.WriteGameExe("game.exe", GameServer);
                // An existing file that the extraction has to overwrite.
                File.WriteAllText(Path.Combine(launcher.Game, "KeyManager.exe"), "older KeyManager");
                launcher.Start("-u");
                launcher.Answer("OK", "Yes");
                launcher.PickFile(game);
                launcher.Answer("OK", "No", "No", "OK");

                Assert.Equal(0, launcher.Exit());
                Assert.Equal(KeyManager, File.ReadAllBytes(Path.Combine(launcher.Game, "KeyManager.exe")));
            }
        }

        [Fact]
        public void UtilityModeRestoresOnlyAPatchedGameExe()
        {
            using (var launcher = new Launcher(_server.Url))
            {
                // A game exe whose server name has been replaced, which utility mode must restore.
                var patched = launcher.WriteGameExe("game.exe", "revival-server.example");
                launcher.Start("-utility");
                launcher.Answer("OK", "No", "No", "Yes");
                launcher.PickFile(patched);
                launcher.Answer("OK", "OK", "OK");
                Assert.Equal(0, launcher.Exit());
                AssertRestored(patched);

                // The same Launcher is started a second time; this file must come out
                // byte-identical.
                var clean = launcher.WriteGameExe("game_clean.exe", GameServer + "\xFF");
                var before = File.ReadAllBytes(clean);
                launcher.Start("-u");
                launcher.Answer("OK", "No", "No", "Yes");
                launcher.PickFile(clean);
                launcher.Answer("OK", "OK");
                Assert.Equal(0, launcher.Exit());
                Assert.Equal(before, File.ReadAllBytes(clean));
            }
        }

        [Fact]
        public void UtilityModeAnsweredNoChangesNothing()
        {
            using (var launcher = new Launcher(_server.Url))
            {
                // A hosts entry for GameServer that answering No must leave exactly as written.
                Launcher.WriteHosts("127.0.0.2 " + GameServer);
                launcher.Start("-u");
                launcher.Answer("OK", "No", "No", "No", "OK");

                Assert.Equal(0, launcher.Exit());
                // Nothing was extracted into the game folder, and the editor was not installed.
                Assert.Empty(Directory.GetFileSystemEntries(launcher.Game));
                Assert.False(Directory.Exists(launcher.AppData));
                Assert.Equal(new[] { "127.0.0.2 " + GameServer }, File.ReadAllLines(Launcher.HostsFiles[0]));
            }
        }

        [Fact]
        public void ShiftHeldAtStartOpensUtilityMode()
        {
            // Holds left Shift for 8 s while the launcher starts with no flags, and the launcher
            // must then show the utility dialogs.
            using (var launcher = new Launcher(_server.Url))
            using (var shift = Process.Start("xdotool", "keydown Shift_L sleep 8 keyup Shift_L"))
            {
                launcher.Start();
                launcher.Answer("OK", "No", "No", "No", "OK");

                Assert.Equal(0, launcher.Exit());
                Assert.False(Directory.Exists(launcher.AppData));
                // Waits for the key release so Shift is not left held after the test.
                shift.WaitForExit();
            }
        }

        // Install, update and start of the editor

        [Fact]
        public void FirstStartInstallsAndStartsTheEditor()
        {
            using (var launcher = new Launcher(_server.Url))
            {
                launcher.Start("-x");
                launcher.Answer("OK", "No", "OK");

                Assert.Equal(0, launcher.Exit());
                Assert.Equal(ServedVersion, File.ReadAllText(Path.Combine(launcher.AppData, "version.txt")));
                Assert.Equal(File.ReadAllBytes(Path.Combine(_server.Folder, "bg4NESYSProfileEditor.exe")), File.ReadAllBytes(Path.Combine(launcher.AppData, "app.exe")));
                AssertEditorStarted(launcher, " -x");
            }
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LaterStartDownloadsTheEditorOnlyForANewVersion(bool newVersion)
        {
            using (var launcher = new Launcher(_server.Url))
            {
                // An outdated version forces a download; the served version must not trigger one.
                launcher.Install(newVersion ? "0.9-old" : ServedVersion, _server.Folder);
                var installed = File.GetLastWriteTimeUtc(Path.Combine(launcher.AppData, "app.exe"));
                launcher.Start();

                Assert.Equal(0, launcher.Exit());
                Assert.Equal(ServedVersion, File.ReadAllText(Path.Combine(launcher.AppData, "version.txt")));
                Assert.False(File.Exists(Path.Combine(launcher.AppData, "newversion.txt")));
                // Install backdated app.exe by a day, so its write time changes exactly when a new
                // version was downloaded.
                Assert.Equal(newVersion, File.GetLastWriteTimeUtc(Path.Combine(launcher.AppData, "app.exe")) != installed);
                AssertEditorStarted(launcher, "");
            }
        }

        [Fact]
        public void MissingEditorIsDownloadedAgainAndStarted()
        {
            using (var launcher = new Launcher(_server.Url))
            {
                launcher.Install(ServedVersion, _server.Folder);
                File.Delete(Path.Combine(launcher.AppData, "app.exe"));
                launcher.Start();

                Assert.Equal(0, launcher.Exit());
                AssertEditorStarted(launcher, "");
            }
        }

        [Fact]
        public void UnreachableServerUndoesAFirstStartAndStillStartsAnInstalledEditor()
        {
            // Port 1 on loopback, where the test expects no server to answer.
            using (var launcher = new Launcher("http://127.0.0.1:1/NESYSRevivalProject/Program"))
            {
                launcher.Start();
                launcher.Answer("OK");
                // On a first start, the failure exits with 1, removes AppData and writes
                // NRL_LastException.txt to TMPDIR.
                Assert.Equal(1, launcher.Exit());
                Assert.False(Directory.Exists(launcher.AppData));
                Assert.True(File.Exists(Path.Combine(launcher.Temp, "NRL_LastException.txt")));

                launcher.Install(ServedVersion, _server.Folder);
                launcher.Start();
                // With an editor already installed, the exit code is still 1, but the editor
                // starts anyway.
                Assert.Equal(1, launcher.Exit());
                AssertEditorStarted(launcher, "");
            }
        }

        // HOSTS redirect and the first start's game setup

        [Fact]
        public void HostsFlagRedirectsTheGameServer()
        {
            using (var launcher = new Launcher(_server.Url))
            {
                // The active GameServer entry must be removed, the commented one kept, and
                // Redirect appended at the end.
                Launcher.WriteHosts("127.0.0.1 localhost", "127.0.0.2 " + GameServer, "# 127.0.0.3 " + GameServer);
                launcher.Start("-hosts");
                launcher.Answer("OK");
                Assert.Equal(0, launcher.Exit());
                Assert.Equal(new[] { "127.0.0.1 localhost", "# 127.0.0.3 " + GameServer, Redirect }, File.ReadAllLines(Launcher.HostsFiles[0]));
                Assert.Contains("Successfully flushed the DNS Resolver Cache.", launcher.Output);

                // With the first hosts file empty, the expected result takes its localhost line
                // from the second file, and that second file stays unchanged.
                Launcher.WriteHosts();
                File.WriteAllLines(Launcher.HostsFiles[1], new[] { "127.0.0.1 localhost" });
                launcher.Start("-h");
                launcher.Answer("OK");
                Assert.Equal(0, launcher.Exit());
                Assert.Equal(new[] { "127.0.0.1 localhost", Redirect }, File.ReadAllLines(Launcher.HostsFiles[0]));
                Assert.Equal(new[] { "127.0.0.1 localhost" }, File.ReadAllLines(Launcher.HostsFiles[1]));
            }
        }

        [Fact]
        public void FinaliseRedirectsThenStartsTheEditorOrExitsWhenHostsFails()
        {
            using (var launcher = new Launcher(_server.Url))
            {
                launcher.Install(ServedVersion, _server.Folder);
                Launcher.WriteHosts("127.0.0.1 localhost");
                // Both flags must be passed on to the editor, as AssertEditorStarted checks.
                launcher.Start("-finalise", "-teknoparrot");
                launcher.Answer("OK");
                Assert.Equal(0, launcher.Exit());
                Assert.Equal(new[] { "127.0.0.1 localhost", Redirect }, File.ReadAllLines(Launcher.HostsFiles[0]));
                AssertEditorStarted(launcher, " -finalise -teknoparrot");

                // Removing the args file lets its absence show the editor did not start, and
                // removing the hosts file makes the redirect fail, so the launcher exits with 1.
                File.Delete(Path.Combine(launcher.AppData, "editor-args.txt"));
                File.Delete(Launcher.HostsFiles[0]);
                launcher.Start("-f");
                launcher.Answer("OK");
                Assert.Equal(1, launcher.Exit());
                Assert.False(File.Exists(Path.Combine(launcher.AppData, "editor-args.txt")));
            }
        }

        [Fact]
        public void FirstStartForPlayingSetsUpTheGame()
        {
            using (var launcher = new Launcher(_server.Url))
            {
                var game = launcher.WriteGameExe("game.exe", "revival-server.example");
                Launcher.WriteHosts("127.0.0.1 localhost");
                launcher.Start();
                // The launcher shows its first-start dialogs in a fixed order, and these five
                // answers come before the game file dialog.
                launcher.Answer("OK", "Yes", "OK", "Cancel", "No");
                launcher.PickFile(game);
                launcher.Answer("OK", "No", "OK", "OK");

                Assert.Equal(0, launcher.Exit());
                AssertRestored(game);
                Assert.Equal(KeyManager, File.ReadAllBytes(Path.Combine(launcher.Game, "KeyManager.exe")));
                Assert.Equal(new[] { "127.0.0.1 localhost", Redirect }, File.ReadAllLines(Launcher.HostsFiles[0]));
                AssertEditorStarted(launcher, "");
            }
        }

        [Fact]
        public void FirstStartWithoutAGameExeGoesOnOrIsUndone()
        {
            using (var launcher = new Launcher(_server.Url))
            {
                Launcher.WriteHosts("127.0.0.1 localhost");
                launcher.Start();
                launcher.Answer("OK", "Yes", "OK", "Cancel", "Yes", "OK");
                Assert.Equal(0, launcher.Exit());
                Assert.Equal(new[] { "127.0.0.1 localhost", Redirect }, File.ReadAllLines(Launcher.HostsFiles[0]));
                AssertEditorStarted(launcher, "");

                // Removing AppData makes the next run a first start again; this time, cancelling
                // twice must leave no AppData behind.
                Directory.Delete(launcher.AppData, true);
                launcher.Start();
                launcher.Answer("OK", "Yes", "OK", "Cancel", "Cancel");
                Assert.Equal(0, launcher.Exit());
                Assert.False(Directory.Exists(launcher.AppData));
            }
        }
    }
}
