/*
 * Runs the launcher window: the constructor picks the UI language, shows the window unless the
 * launch is silent, and starts the update flow. UpdateGame calls ObledexPatcher in a fixed order:
 * set up the download folder and install path, check, prepare on a worker thread, poll patching
 * until it stops, move files, then finish. Each step reports through ShowStatus, which sets the
 * status text and also writes the log. Log is static and guarded by one lock, so any thread may
 * call it, and AttachLog adds that same file to a Sentry scope. The game starts only when no
 * failure is reported and the launch is not silent.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using Sentry;

namespace DalneRa
{
    public partial class MainWindow : Window
    {
        public const string ZL_DALNERA_VERSION = "1.0.0";
        public const string ZL_BUILD_NUMBER = "1";

        private const string kLogFileName = "DalneRa.log";
        private const string kObledexAppFileName = "ObledexApp.exe";
        private const string kDownloadFolderName = "Downloads";
        /// <summary>
        /// Pause between progress polls. Each pause hands control back to the UI thread so the
        /// window keeps responding while patching runs.
        /// </summary>
        private const int kDownloadPollMs = 10;

        /// <summary>
        /// Shared by every caller of the static Log, so appends from different threads run one at a
        /// time.
        /// </summary>
        private static readonly object m_LogLock = new object();

        private readonly Localization m_Localization = new Localization();
        private readonly bool m_bSilentLaunch;

        /// <summary>
        /// The folder holding the launcher binary, not the working directory. The log, the
        /// downloads and the game executable all resolve against it.
        /// </summary>
        private static string InstallFolder
        {
            get { return AppDomain.CurrentDomain.BaseDirectory; }
        }

        private static string LogPath
        {
            get { return Path.Combine(InstallFolder, kLogFileName); }
        }

        public MainWindow(bool silentLaunch)
        {
            InitializeComponent();
            m_bSilentLaunch = silentLaunch;
            // Uses the two-letter UI language when Localization knows it and English otherwise.
            // For example, a culture of fr-CA gives "fr".
            string language = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            m_Localization.SetLanguage(Localization.IsKnownLanguage(language) ? language : Localization.kLanguageEn);
            // A silent launch keeps the window hidden. The update still runs, but the game is not
            // started afterwards.
            if (!silentLaunch)
            {
                Show();
            }
            // UpdateGame is async void, so the constructor returns at its first await and the rest
            // continues later on the UI thread.
            UpdateGame();
        }

        /// <summary>
        /// Checks the game's files, downloads and patches an update when there is one, then starts
        /// the game unless the launch is silent. Runs on the UI thread; only the blocking prep step
        /// leaves it.
        /// </summary>
        private async void UpdateGame()
        {
            // The patcher gets the download folder and the install path before the check runs.
            ObledexPatcher.InitPatcher(Path.Combine(InstallFolder, kDownloadFolderName));
            ObledexPatcher.SetLocalUpdatePath(InstallFolder);
            ShowStatus(Localization.kTagStatusChecking);
            Log("Update check done: " + await ObledexPatcher.DoPatcherUpdateProcessCheck());

            if (ObledexPatcher.IsGameUpdateAvailable())
            {
                ShowStatus(Localization.kTagStatusDownloading);
                // Preparation blocks, so it runs on a thread-pool thread. The await resumes on the
                // UI thread, where the progress bar may be touched.
                bool bPrepared = await Task.Run(() => ObledexPatcher.GetUpdateFiles());
                // Read once before the loop divides by it. A zero total keeps the bar at 0 instead
                // of dividing by zero; otherwise, 2500 of 10000 bytes gives 0.25.
                ulong bytesTotal = ObledexPatcher.GetBytesTotal();
                Log("Update prep done: " + bPrepared + ", " + bytesTotal + " bytes");
                if (bPrepared)
                {
                    // UpdatePatching is called again and again with this window and returns true
                    // while work remains. Each pass refreshes the progress and then waits
                    // kDownloadPollMs.
                    while (ObledexPatcher.UpdatePatching(this))
                    {
                        m_ProgressBar.Value = bytesTotal == 0 ? 0 : (double)ObledexPatcher.GetBytesCompleted() / bytesTotal;
                        await Task.Delay(kDownloadPollMs);
                    }
                    // Files are moved only after a download with no failure. A failure skips
                    // straight to FinishPatchProcess.
                    bool bDownloadFailed = ObledexPatcher.DidUpdateFail();
                    Log("Update download failed: " + bDownloadFailed);
                    if (!bDownloadFailed)
                    {
                        m_ProgressBar.Value = 1;
                        ShowStatus(Localization.kTagStatusUpdating);
                        Log("Update patch done: " + ObledexPatcher.MoveDownloadedFiles());
                    }
                }
                // Runs whenever an update was available, whether or not preparation and download
                // succeeded.
                Log("Update finish done: " + ObledexPatcher.FinishPatchProcess(this));
            }

            // Checked after the update block, so a failure from any step above shows its code in
            // brackets and the game is not started.
            if (ObledexPatcher.DidUpdateFail())
            {
                ShowStatus(Localization.kTagStatusUpdateFailed, " (" + ObledexPatcher.GetFailedCode() + ")");
                return;
            }
            ShowStatus(Localization.kTagStatusUpToDate);
            if (!m_bSilentLaunch)
            {
                StartObledexApp();
            }
        }

        /// <summary>
        /// Shows the localized text for tag with the detail appended untranslated, and logs the raw
        /// tag rather than the translation.
        /// </summary>
        private void ShowStatus(string tag, string detail = "")
        {
            m_StatusText.Text = m_Localization.GetText(tag) + detail;
            Log("Status " + tag + detail);
        }

        /// <summary>
        /// Returns "admin" when the current Windows account is in the built-in Administrators role
        /// and "user" otherwise. The identity is disposed after the check.
        /// </summary>
        public static string GetSentryUserRole()
        {
            using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
            {
                return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator) ? "admin" : "user";
            }
        }

        /// <summary>
        /// Appends a timestamped line to the launcher log. A failed write is only traced, since
        /// callers log from their own error paths.
        /// </summary>
        public static void Log(string message)
        {
            try
            {
                lock (m_LogLock)
                {
                    // Each call opens, appends to and closes the file, so the log is created by
                    // the first write. The timestamp is local time with milliseconds.
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Launcher log write failed: " + ex.Message);
            }
        }

        /// <summary>
        /// Adds the log only if it exists, so a scope built before any Log call carries no
        /// attachment.
        /// </summary>
        public static void AttachLog(Scope scope)
        {
            if (File.Exists(LogPath))
            {
                scope.AddAttachment(LogPath);
            }
        }

        public void RestoreWindow()
        {
            // Show comes first, so a window kept hidden, as after a silent launch, becomes visible
            // before it is restored and activated.
            Show();
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }
            Activate();
        }

        /// <summary>
        /// Starts the game from the install folder, with the system information as environment
        /// variables of its process.
        /// </summary>
        public void StartObledexApp()
        {
            ShowStatus(Localization.kTagStatusLaunching);
            // UseShellExecute must be false for EnvironmentVariables to apply to the child
            // process.
            var startInfo = new ProcessStartInfo(Path.Combine(InstallFolder, kObledexAppFileName))
            {
                WorkingDirectory = InstallFolder,
                UseShellExecute = false,
            };
            // Each system-info pair becomes an environment variable of the game process and
            // replaces any inherited variable with the same name.
            foreach (var pair in ObledexNetwork.CollectSystemInfo())
            {
                startInfo.EnvironmentVariables[pair.Key] = pair.Value;
            }
            // The Id of the started process is read inline, so the log line records the game's
            // process id.
            Log("Started " + startInfo.FileName + ", process " + Process.Start(startInfo).Id);
        }
    }
}
