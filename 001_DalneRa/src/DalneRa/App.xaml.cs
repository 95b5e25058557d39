/*
 * Runs a WPF application as a single instance inside a Sentry error-reporting session. Main sets
 * up Sentry, tags the scope with a user role and machine ID, and starts launcher logging. It then
 * either runs a new App or, when another instance already holds the single-instance name, brings
 * that other process's window to the foreground. The App instance keeps the latest session switch
 * reason in a static field and, at startup, creates the main window with a flag saying whether any
 * argument asked for a silent launch. A later launch attempt is routed to
 * SignalExternalCommandLineArgs, which restores and raises the running window.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using Microsoft.Shell;
using Microsoft.Win32;
using Sentry;

namespace DalneRa
{
    public partial class App : ISingleInstanceApp
    {
        /// <summary>
        /// Stays "Uninitialized" until the first session switch event, then holds that event's
        /// reason name as text.
        /// </summary>
        public static string SessionSwitchReason = "Uninitialized";
        /// <summary>
        /// Used both as the single-instance identifier and as the process name searched when
        /// another instance is already running.
        /// </summary>
        private const string Unique = "DalneRa";
        [DllImport("User32.dll")]
        private static extern bool SetForegroundWindow(IntPtr hWnd);
        [DllImport("User32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);
        private App()
        {
            // SystemEvents is a static event source, so App_Exit removes this handler to stop the
            // static event from holding on to this instance.
            SystemEvents.SessionSwitch += SystemEvents_SessionSwitch;
            Exit += App_Exit;
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            SystemEvents.SessionSwitch -= SystemEvents_SessionSwitch;
        }

        private void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            SessionSwitchReason = e.Reason.ToString();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            bool silentLaunch = false;

            foreach (string arg in e.Args)
            {
                // This is a substring test, so arguments such as "--SilentLaunch" or
                // "/SilentLaunch=1" both set the flag, and the first match ends the loop.
                if (arg.Contains("SilentLaunch"))
                {
                    silentLaunch = true;
                    break;
                }
            }

            MainWindow mainWindow = new MainWindow(silentLaunch);
        }

        [STAThread]
        public static void Main()
        {
            using (SentrySdk.Init(o =>
            {
                o.Dsn = "https://examplePublicKey@o0.ingest.sentry.io/0";

                o.TracesSampleRate = 1.0;

                o.IsGlobalModeEnabled = true;

                var version = DalneRa.MainWindow.ZL_DALNERA_VERSION;
                var buildNumber = DalneRa.MainWindow.ZL_BUILD_NUMBER;
                o.Release = $"DalneRa@{version}+{buildNumber}";

                o.AutoSessionTracking = true;
                LauncherSentryLogs.Configure(o);
            }))
            {
                SentrySdk.ConfigureScope(scope =>
                {
                    // The default is set first so the tag stays "unknown" if GetSentryUserRole
                    // throws.
                    scope.SetTag("user.role", "unknown");

                    try
                    {
                        scope.SetTag("user.role", DalneRa.MainWindow.GetSentryUserRole());
                    }
                    catch (Exception ex)
                    {
                        Debug.WriteLine("Set Sentry user role failed: " + ex.Message);
                    }

                    string machineID = ObledexPatcher.GetMachineID(AppDomain.CurrentDomain.BaseDirectory);

                    scope.User = new SentryUser
                    {
                        Id = machineID
                    };
                    LauncherSentryLogs.SetMachineId(machineID);
                });
                // Flushes launcher logs on process exit even if the finally block below is never
                // reached; the finally block removes this handler after calling Shutdown itself.
                AppDomain.CurrentDomain.ProcessExit += FlushLauncherLogs;
                LauncherSentryLogs.Start(DalneRa.MainWindow.ZL_DALNERA_VERSION, DalneRa.MainWindow.ZL_BUILD_NUMBER);
                try
                {
                    if (SingleInstance<App>.InitializeAsFirstInstance(Unique))
                    {
                        var application = new App();

                        application.InitializeComponent();
                        application.Run();

                        // Allow single instance code to perform cleanup operations
                        SingleInstance<App>.Cleanup();
                    }
                    else
                    {
                        // With two DalneRa processes, the one whose Id differs from this process
                        // is focused, and only the first such match is used.
                        foreach (var proc in Process.GetProcessesByName(Unique))
                        {
                            if (proc.Id != Process.GetCurrentProcess().Id)
                            {
                                SetForegroundWindow(proc.MainWindowHandle);
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from startup or the run loop are reported with the attached log
                    // and not rethrown, so Main still returns and the finally block runs.
                    SentrySdk.CaptureException(ex, scope =>
                    {
                        DalneRa.MainWindow.AttachLog(scope);
                    });
                }
                finally
                {
                    LauncherSentryLogs.Shutdown();
                    AppDomain.CurrentDomain.ProcessExit -= FlushLauncherLogs;
                }
            }
        }

        private static void FlushLauncherLogs(object sender, EventArgs args) => LauncherSentryLogs.Shutdown();

        public void RunObledexApp()
        {
            // WPF makes the first window created the application's MainWindow by default, so this
            // is normally the window built in OnStartup.
            MainWindow mainWindow = Current.MainWindow as MainWindow;
            mainWindow.StartObledexApp();
        }

        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            MainWindow mainWindow = Current.MainWindow as MainWindow;
            mainWindow.RestoreWindow();
            // Raises this process's own main window and always reports the signal as handled.
            BringWindowToTop(Process.GetCurrentProcess().MainWindowHandle);

            return true;
        }
    }
}
