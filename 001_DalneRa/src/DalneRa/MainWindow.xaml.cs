using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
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

        private static readonly object m_LogLock = new object();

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
            if (!silentLaunch)
            {
                Show();
            }
        }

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
                    File.AppendAllText(LogPath, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff ") + message + Environment.NewLine);
                }
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Launcher log write failed: " + ex.Message);
            }
        }

        public static void AttachLog(Scope scope)
        {
            if (File.Exists(LogPath))
            {
                scope.AddAttachment(LogPath);
            }
        }

        public void RestoreWindow()
        {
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
            var startInfo = new ProcessStartInfo(Path.Combine(InstallFolder, kObledexAppFileName))
            {
                WorkingDirectory = InstallFolder,
                UseShellExecute = false,
            };
            foreach (var pair in ObledexNetwork.CollectSystemInfo())
            {
                startInfo.EnvironmentVariables[pair.Key] = pair.Value;
            }
            Process.Start(startInfo);
        }
    }
}
