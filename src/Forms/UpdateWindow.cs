/*
 * Installs, updates and starts a separate executable kept in a folder under the user's roaming
 * AppData, and can point a game server domain at a server-supplied IP in the Windows hosts file.
 * The Load handler reads command-line flags, or a held Shift key, to choose finalise, hosts-only
 * or utility mode, then calls UpdateAppAsync, which fetches files through DownloadFileAsync and
 * GetFileAsync while the form shows progress. First-time setup asks for the game executable,
 * restores a patched copy, extracts an embedded KeyManager, and either edits hosts directly or
 * relaunches itself elevated with a flag so the elevated copy runs FinaliseUpdateAsync. Finally
 * the downloaded app.exe is started with this process's arguments and the launcher exits with the
 * update result as its exit code.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace NESYSRevivalLauncher.Forms
{
    public partial class UpdateWindow : Form
    {
        /// <summary>
        /// Base URL for every server request; a file name is appended after a "/" separator, so
        /// "version.txt" is fetched from the base followed by "/version.txt".
        /// </summary>
        private static readonly string WEB_SERVER_UPDATE_PATH = Properties.Settings.Default.UpdateServerPath;
        /// <summary>
        /// Used in two places: as the host name written into the hosts entry, and as the text
        /// written back into the game executable when a patched copy is restored.
        /// </summary>
        private const string GAME_SERVER_DOMAIN_TO_REDIRECT = "siru4cc.battlegear.net";
        private const string KEY_EDITOR_APPDATA_PATH = "NESYSRevivalProfileEditor";

        /// <summary>
        /// The high bit (0x8000) of the returned value is set when the key is down at the moment of
        /// the call, which is how the Shift check in the Load handler detects a held key.
        /// </summary>
        [DllImport("User32.dll")]
        public static extern short GetAsyncKeyState(Keys key);
        /// <summary>
        /// Everything this launcher downloads (version.txt, app.exe) lives here, and whether the
        /// folder exists decides between first-time setup and a version check.
        /// </summary>
        private string _appdataPath = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\" + KEY_EDITOR_APPDATA_PATH;
        /// <summary>
        /// Set by ResetUpdateProgress at the start of each download so SetUpdateProgress can
        /// compute an average speed for that download alone.
        /// </summary>
        private DateTime _startTime;

        public UpdateWindow()
        {
            InitializeComponent();
        }
        /// <summary>
        /// Does all of the launcher's work from the form's Load event; its normal paths end with
        /// Environment.Exit, so the form is only shown briefly while downloads run.
        /// </summary>
        private async void UpdateWindow_Load(object sender, EventArgs e)
        {
            // These settings must be in place before the first WebClient request below, since they
            // apply to connections made after they are set.
            ServicePointManager.Expect100Continue = true;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;

            var args = Environment.GetCommandLineArgs();

            // Finalise mode does not exit here: after the hosts edit it falls through to the
            // normal update and launch path, so the elevated copy also starts app.exe.
            if (args.Contains("-finalise") || args.Contains("-f"))
            {
                await FinaliseUpdateAsync(args.Contains("-teknoparrot"));
            }

            if (args.Contains("-hosts") || args.Contains("-h"))
            {
                MessageBox.Show(await ModifyHostsAsync() ? "Done! Please check HOSTS file" : "Failed to modify HOSTS file! Please check permissions.");

                Environment.Exit(0);
            }

            // Utility mode runs three optional steps in turn, each gated by its own Yes/No prompt,
            // then exits without updating or launching anything.
            if (args.Contains("-utility") || args.Contains("-u") || (GetAsyncKeyState(Keys.ShiftKey) & 0x8000) == 0x8000)
            {
                MessageBox.Show("You have launched utility mode!");

                if (MessageBox.Show("Would you like to rerun KeyManager extract?", "Utility mode", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    var file = AskForGameExe();

                    if (file != null)
                    {
                        ExtractKeyManager(Path.GetDirectoryName(file) + @"\KeyManager.exe");

                        MessageBox.Show("Extracted to " + Path.GetDirectoryName(file) + "!");
                    }
                }

                if (MessageBox.Show("Would you like to rerun HOSTS modify?", "Utility mode", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    // Editing hosts needs an elevated process; when not elevated, the launcher
                    // restarts itself with "-hosts" so the elevated copy runs only the hosts step
                    // and exits.
                    if (IsAdministrator())
                    {
                        MessageBox.Show(await ModifyHostsAsync() ? "Done! Please check HOSTS file" : "Failed to modify HOSTS file! Please check permissions.");
                    }
                    else
                    {
                        MessageBox.Show("Now about to modify your hosts file to redirect bg4 communication to revival-server.example. This will require me to contact revival-server.example to get the redirect ip.\r\n\r\nI need administrator permission for this (due to hosts being in System32), please grant it to continue.", "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        try
                        {
                            Process.Start(new ProcessStartInfo()
                            {
                                FileName = Application.ExecutablePath,
                                WorkingDirectory = Environment.CurrentDirectory,
                                Arguments = "-hosts",
                                UseShellExecute = true,
                                Verb = "runas"
                            });

                            // Reached only when Process.Start succeeded; when the elevation prompt
                            // is declined, Process.Start throws and the catch below runs instead.
                            Environment.Exit(0);
                        }
                        catch
                        {
                            MessageBox.Show("I need administrator permission or I cannot perform server redirection.\r\n\r\nSetup will now exit.\r\n\r\nIf you change your mind, please re run the installer holding SHIFT, and select yes to HOSTS modify.", "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                        }
                    }
                }

                if (MessageBox.Show("Would you like to rerun game.exe old version revert?", "Utility mode", MessageBoxButtons.YesNo) == DialogResult.Yes)
                {
                    var file = AskForGameExe();

                    if (file != null)
                    {
                        RevertGameExePatch(file);
                    }

                    // This message appears whether or not a file was chosen or a change was made,
                    // because RevertGameExePatch's return value is not checked here.
                    MessageBox.Show("Revert attempted! If you did not see a confirmation, its probably not needed.");
                }

                MessageBox.Show("Utility mode ended!");
                Environment.Exit(0);
            }

            var updateResult = 0;

            // A missing folder means a first-time install: the folder is created and
            // UpdateAppAsync runs without a version check, going through the setup prompts.
            if (!Directory.Exists(_appdataPath))
            {
                Directory.CreateDirectory(_appdataPath);
                updateResult = await UpdateAppAsync(false);
            }
            else
            {
                updateResult = await UpdateAppAsync(true);
            }

            try
            {
                var process = new Process();
                process.StartInfo.FileName = _appdataPath + @"\app.exe";
                process.StartInfo.WorkingDirectory = _appdataPath;
                // Environment.GetCommandLineArgs includes the launcher's own path as its first
                // element, so app.exe receives that path followed by the launcher's flags, joined
                // with single spaces.
                process.StartInfo.Arguments = String.Join(" ", Environment.GetCommandLineArgs());
                process.Start();
            }
            catch
            {
                // A failed start (for example, app.exe missing after a failed download) triggers a
                // forced re-download regardless of version before one retry; a second failure
                // exits with code 1.
                updateResult = await UpdateAppAsync(true, true);

                try
                {
                    var process = new Process();
                    process.StartInfo.FileName = _appdataPath + @"\app.exe";
                    process.StartInfo.WorkingDirectory = _appdataPath;
                    process.StartInfo.Arguments = String.Join(" ", Environment.GetCommandLineArgs());
                    process.Start();
                }
                catch
                {
                    Environment.Exit(1);
                }
            }

            // The exit code is UpdateAppAsync's result: 0 after a normal update or setup, 1 when
            // an exception was caught inside it.
            Environment.Exit(updateResult);
        }

        /// <summary>
        /// Returns 0 on success and 1 when any exception is caught. With checkVersion true it
        /// compares the local and server version.txt contents; with false it downloads both files
        /// and walks the first-time setup dialogs.
        /// </summary>
        private async Task<int> UpdateAppAsync(bool checkVersion, bool forceUpdate = false)
        {
            try
            {
                bool notTeknoparrot = false;

                if (checkVersion)
                {
                    var oldAppVersion = File.ReadAllText(_appdataPath + @"\version.txt");
                    await DownloadFileAsync("version.txt", "newversion.txt");
                    var newAppVersion = File.ReadAllText(_appdataPath + @"\newversion.txt");

                    // The comparison is on the full file text, so any difference in content,
                    // including whitespace, counts as a new version.
                    if (oldAppVersion != newAppVersion || forceUpdate)
                    {
                        File.Delete(_appdataPath + @"\app.exe");
                        await DownloadFileAsync("bg4NESYSProfileEditor.exe", "app.exe");
                        // version.txt is replaced only after app.exe has downloaded; if that
                        // download throws, the old version text stays and the next check sees the
                        // mismatch again.
                        File.Delete(_appdataPath + @"\version.txt");
                        File.Copy(_appdataPath + @"\newversion.txt", _appdataPath + @"\version.txt", true);
                        File.Delete(_appdataPath + @"\newversion.txt");
                    }
                    else
                    {
                        File.Delete(_appdataPath + @"\newversion.txt");
                    }
                }
                else
                {
                    await DownloadFileAsync("version.txt");
                    await DownloadFileAsync("bg4NESYSProfileEditor.exe", "app.exe");

                    MessageBox.Show("Welcome to NESYS revival project!", "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                    if (MessageBox.Show("Are you using this computer to play battle gear 4 on NESYS revival project?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.Yes)
                    {
                        MessageBox.Show("We will now ask for the location of your battle gear 4 game files so I can check files are set up correctly.", "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);

                        string gameFileLocation = null;
                        var continueResult = DialogResult.None;

                        // Loop behaviour: choosing a file breaks out; answering No reopens the
                        // file prompt; answering Yes ends the loop with no file and setup
                        // continues unverified; Cancel removes the AppData folder and exits.
                        do
                        {
                            gameFileLocation = AskForGameExe();

                            if (gameFileLocation != null)
                            {
                                break;
                            }

                            continueResult = MessageBox.Show("You have cancelled the file prompt to select a game exe. I can continue the setup but cannot verify your game files.\r\nWould you like to continue anyways?", "", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Warning);

                            if (continueResult == DialogResult.Cancel)
                            {
                                CleanupNonSuccessful();
                                Environment.Exit(0);

                                return 0;
                            }

                        } while (continueResult == DialogResult.No);

                        // When no file was chosen, notTeknoparrot stays false, so the finalise
                        // step later shows the emulator message rather than the KeyManager one.
                        if (gameFileLocation != null)
                        {
                            RevertGameExePatch(gameFileLocation);

                            var gameFileLocationDir = Path.GetDirectoryName(gameFileLocation);

                            if (MessageBox.Show("Are you using TeknoParrot?", "", MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes)
                            {
                                notTeknoparrot = true;
                                ExtractKeyManager(gameFileLocationDir + @"\KeyManager.exe");

                                MessageBox.Show("I have extracted KeyManager, however please note KeyManager is NO LONGER SUPPORTED!\r\nWe will not provide technical support or resolve issues with it.\r\n\r\nIf you are using TeknoParrot as your emulator, KeyManager is not needed, please use the built-in Key reader emulation instead.", "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                            }
                        }

                        // An already elevated process edits hosts in place; otherwise it
                        // relaunches itself elevated with "-finalise", adding the emulator flag
                        // unless the user answered No to the emulator question.
                        if (IsAdministrator())
                        {
                            await FinaliseUpdateAsync(!notTeknoparrot);

                            return 0;
                        }

                        MessageBox.Show("Now about to modify your hosts file to redirect bg4 communication to revival-server.example. This will require me to contact revival-server.example to get the redirect ip.\r\n\r\nI need administrator permission for this (due to hosts being in System32), please grant it to continue.", "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                        // If elevation is declined, Process.Start throws, the catch shows a
                        // message, and the method returns 0 so the caller goes on to launch
                        // app.exe without the hosts change.
                        try
                        {
                            Process.Start(new ProcessStartInfo()
                            {
                                FileName = Application.ExecutablePath,
                                WorkingDirectory = Environment.CurrentDirectory,
                                Arguments = "-finalise" + (notTeknoparrot ? "" : " -teknoparrot"),
                                UseShellExecute = true,
                                Verb = "runas"
                            });

                            Environment.Exit(0);
                        }
                        catch
                        {
                            if (notTeknoparrot)
                            {
                                MessageBox.Show("I need administrator permission or I cannot perform server redirection. Key editor has been set up and KeyManager has been dropped in your game directory but thats all I can do until I am allowed administrator access.\r\n\r\nSetup will now exit and the key editor will launch. Please keep this launcher safe and use it to launch the garage in the future.\r\n\r\nIf you change your mind, please re run the installer holding SHIFT, and select yes to HOSTS modify.", "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                            else
                            {
                                MessageBox.Show("I need administrator permission or I cannot perform server redirection. Key editor has been set up but thats all I can do until I am allowed administrator access.\r\n\r\nTeknoParrot has built in Key emulation! Just map the \"Key\" button in Controller Settings and press it to insert key, ID will be generated automatically and placed in the \"OpenParrot\" folder in the game directory!\r\n\r\nSetup will now exit and the key editor will launch. Please keep this launcher safe and use it to launch the garage in the future.\r\n\r\nIf you change your mind, please re run the installer holding SHIFT, and select yes to HOSTS modify.", "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                            }
                        }
                    }
                    else
                    {
                        MessageBox.Show("Setup done! You will use this launcher to launch my garage so make sure to keep it somewhere safe! Click OK to continue to my garage. Please keep this launcher safe and use it to launch the garage in the future.", "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
                    }
                }
            }
            catch (Exception ex)
            {
                if (System.Diagnostics.Debugger.IsAttached)
                {
                    // With a debugger attached the exception propagates instead of being logged
                    // and turned into a return code of 1.
                    throw ex;
                }

                File.WriteAllText(Path.GetTempPath() + @"\NRL_LastException.txt", ex.ToString());

                // During first-time setup the whole AppData folder is removed, so the next launch
                // sees no folder and starts the install from the beginning.
                if (!checkVersion)
                {
                    Directory.Delete(_appdataPath, true);
                    MessageBox.Show("The server is busy.\nPlease wait a while", "NESYS Profile Editor", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                }

                return 1;
            }

            return 0;
        }

        /// <summary>
        /// Under UAC an administrator account running without elevation is not reported as in the
        /// Administrator role, so this is true only for an elevated process.
        /// </summary>
        private bool IsAdministrator()
        {
            var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }

        /// <summary>
        /// Exits the process with code 1 if the hosts edit fails; otherwise shows a completion
        /// message chosen by the emulator flag and returns to the caller.
        /// </summary>
        private async Task FinaliseUpdateAsync(bool isTeknoparrot)
        {
            if (!await ModifyHostsAsync())
            {
                MessageBox.Show("Failed to modify HOSTS file! Setup will now exit. Please check permissions.", "", MessageBoxButtons.OK, MessageBoxIcon.Hand);
                Environment.Exit(1);
            }

            if (isTeknoparrot)
            {
                MessageBox.Show("Redirecting done! TeknoParrot has built in Key emulation! Just map the \"Key\" button in Controller Settings and press it to insert key, ID will be generated automatically and placed in the \"OpenParrot\" folder in the game directory!\r\n\r\nThe install has finished! You can re-run any step of this install by holding SHIFT key whilst starting the launcher.\r\n\r\nClick OK to continue to my garage. Please keep this launcher safe and use it to launch the garage in the future.", "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
            else
            {
                MessageBox.Show("Redirecting done! A file called \"KeyManager.exe\" has been extracted to your game directory! You can use this to manage your saves, it should be run with the game to use key entry. You will use this launcher to launch my garage so make sure to keep it somewhere safe!\r\n\r\nIf you are using TeknoParrot, please do not use this and instead use its built in Key reader emulation!\r\n\r\nThe install has finished! You can re-run any step of this install by holding SHIFT key whilst starting the launcher.\r\n\r\nClick OK to continue to my garage. Please keep this launcher safe and use it to launch the garage in the future.", "", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
            }
        }

        /// <summary>
        /// Returns true only when the marker text was found and the executable was rewritten; a
        /// file too short to contain the checked range, or one without the marker, is left
        /// untouched.
        /// </summary>
        private bool RevertGameExePatch(string file)
        {
            byte[] bytes = File.ReadAllBytes(file);
            byte[] check = new byte[22];

            // Requiring the length to exceed offset plus 22 also guarantees that the zero byte
            // written after the 22-byte range by the second insert call stays inside the array.
            if (bytes.Length <= 0x376f5c + check.Length)
            {
                return false;
            }

            Buffer.BlockCopy(bytes, 0x376f5c, check, 0, check.Length);

            // Only the start of the 22-byte window is compared, so trailing bytes after the marker
            // text do not affect the match.
            if (Encoding.ASCII.GetString(check).StartsWith("revival-server.example"))
            {
                var bytesToWrite = new byte[check.Length];
                // The domain constant is 22 characters, exactly filling the zeroed 22-byte buffer,
                // which is why null termination is off here: terminating would write one byte past
                // the buffer.
                insertBytesIntoBuffer(bytesToWrite, Encoding.ASCII.GetBytes(GAME_SERVER_DOMAIN_TO_REDIRECT), 0, false);
                // Copies the 22 bytes into the file image at the fixed offset and writes a zero
                // byte immediately after them.
                insertBytesIntoBuffer(bytes, bytesToWrite, 0x376f5c, true);

                File.WriteAllBytes(file, bytes);

                MessageBox.Show("game.exe was modified with a previous version of NESYSRevivalLauncher. Restored game.exe to a clean state!");

                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the full path of the chosen file, or null if the dialog is cancelled or closed.
        /// </summary>
        private string AskForGameExe()
        {
            var ofd = new OpenFileDialog();
            ofd.Title = "Find game*.exe";
            ofd.Filter = "Battle gear 4 exectuable (game*.exe)|game*.exe";
            ofd.Multiselect = false;

            if (ofd.ShowDialog() == DialogResult.OK)
            {
                return ofd.FileName;
            }

            return null;
        }

        /// <summary>
        /// Returns true after the hosts file is written; any exception along the way, such as
        /// missing write permission or a failed request, is logged to the temp folder and returns
        /// false.
        /// </summary>
        private async Task<bool> ModifyHostsAsync()
        {
            try
            {
                var path = Environment.SystemDirectory + @"\drivers\etc\hosts";
                var lines = File.ReadAllLines(path).ToList();

                var icsPath = Environment.SystemDirectory + @"\drivers\etc\hosts.ics";

                // An empty hosts file with a hosts.ics beside it takes the latter's lines as the
                // starting content, which are then written into hosts itself.
                if (lines.Count < 1 && File.Exists(icsPath))
                {
                    lines = File.ReadAllLines(icsPath).ToList();
                }

                // The whole response body is used as-is as the IP part of the new entry.
                var redirectIp = await GetFileAsync("redirectip.txt");

                // Removes every uncommented line containing the domain as a substring, so repeated
                // runs leave one entry rather than accumulating duplicates; lines starting with
                // "#" are kept.
                foreach (var line in lines.Where(x => x.Contains(GAME_SERVER_DOMAIN_TO_REDIRECT) && !x.StartsWith("#")).ToList())
                {
                    lines.Remove(line);
                }

                lines.Add($"{redirectIp} {GAME_SERVER_DOMAIN_TO_REDIRECT} # Necessary for operation of NESYS Revival Project");
                File.WriteAllLines(path, lines);
                // The DNS cache is flushed so the new hosts entry takes effect without waiting for
                // cached lookups of the domain to expire.
                Process.Start("ipconfig", "/flushdns");

                return true;
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.GetTempPath() + @"\NRL_HostsException.txt", ex.ToString());
                return false;
            }
        }

        private void ExtractKeyManager(string file)
        {
            if (File.Exists(file))
            {
                File.Delete(file);
            }

            // Writes the embedded KeyManager resource bytes to the given path, replacing any
            // existing file there.
            File.WriteAllBytes(file, Properties.Resources.NESYSKeyManager);
        }

        /// <summary>
        /// Downloads into the AppData folder; when no target name is given, the last segment of url
        /// is used, so "version.txt" saves as version.txt. Failures are logged to the temp folder
        /// and rethrown to UpdateAppAsync.
        /// </summary>
        private async Task DownloadFileAsync(string url, string path = null)
        {
            try
            {
                ResetUpdateProgress();

                // The form is shown only while a download runs; on failure Hide is skipped because
                // the exception leaves before reaching it.
                Show();
                BringToFront();

                if (path == null)
                {
                    path = Path.GetFileName(url);
                }

                using (WebClient client = new WebClient())
                {
                    // Each progress event pushes the percentage and byte counts to the progress
                    // bar and labels.
                    client.DownloadProgressChanged += (s, e) =>
                    {
                        SetUpdateProgress(e.ProgressPercentage, e.BytesReceived, e.TotalBytesToReceive);
                    };

                    await client.DownloadFileTaskAsync(WEB_SERVER_UPDATE_PATH + "/" + url, _appdataPath + @"\" + path);
                }

                Hide();
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.GetTempPath() + @"\NRL_LastDownloadException.txt", ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Works like DownloadFileAsync but returns the response body as a string instead of saving
        /// it; used for the redirect IP.
        /// </summary>
        private async Task<string> GetFileAsync(string url)
        {
            try
            {
                ResetUpdateProgress();

                Show();
                BringToFront();

                string payload;

                using (WebClient client = new WebClient())
                {
                    client.DownloadProgressChanged += (s, e) =>
                    {
                        SetUpdateProgress(e.ProgressPercentage, e.BytesReceived, e.TotalBytesToReceive);
                    };

                    payload = await client.DownloadStringTaskAsync(WEB_SERVER_UPDATE_PATH + "/" + url);
                }

                Hide();
                return payload;
            }
            catch (Exception ex)
            {
                File.WriteAllText(Path.GetTempPath() + @"\NRL_LastDownloadException.txt", ex.ToString());
                throw ex;
            }
        }

        /// <summary>
        /// Removing the folder makes the next launch treat the install as new.
        /// </summary>
        private void CleanupNonSuccessful()
        {
            if (Directory.Exists(_appdataPath))
            {
                Directory.Delete(_appdataPath, true);
            }
        }

        /// <summary>
        /// Copies bufToInsert into buf starting at startIndex, then optionally writes one zero byte
        /// right after it. The caller must ensure buf has room for startIndex plus the inserted
        /// length, plus one more byte when terminating.
        /// </summary>
        private void insertBytesIntoBuffer(byte[] buf, byte[] bufToInsert, int startIndex, bool nullTerminate = true)
        {
            for (int i = startIndex; i < startIndex + bufToInsert.Length; i++)
            {
                buf[i] = bufToInsert[i - startIndex];
            }

            if (nullTerminate)
            {
                buf[startIndex + bufToInsert.Length] = 0;
            }
        }

        /// <summary>
        /// Speed is averaged from this moment, so each download's rate starts fresh rather than
        /// continuing from the previous one.
        /// </summary>
        private void ResetUpdateProgress()
        {
            _startTime = DateTime.UtcNow;
        }


        private void SetUpdateProgress(int downloadPercentage, long bytesReceived, long bytesToReceive)
        {
            // Sizes are shown in decimal megabytes: dividing by 1,000,000 turns 2,500,000 bytes
            // into 2.50.
            var divisor = 1000000;

            double total = (double)bytesReceived / divisor;
            double totalBytesToReceive = (double)bytesToReceive / divisor;

            prgDownloadPercentage.Value = downloadPercentage;
            lblTotalDownloaded.Text = $"{total:0.00} of {totalBytesToReceive:0.00}mb received";
            // Average rate since the download started: 2,500,000 bytes received 2 seconds after
            // ResetUpdateProgress shows as 1.25mb/s.
            lblDownloadSpeed.Text = $"{total / (DateTime.UtcNow - _startTime).TotalSeconds:0.00}mb/s";
        }
    }
}
