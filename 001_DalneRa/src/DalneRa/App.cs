/*
 * Runs the WPF application as a single instance inside a Sentry session. Main starts Sentry, tags
 * events with the machine ID from ObledexPatcher, then either runs the App or brings forward the
 * DalneRa process that is already running. The App keeps the latest Windows session-switch reason
 * in a static field, reads a silent-launch flag from its arguments, and passes restore and run
 * requests to the MainWindow.
 */
using System;
using System.Linq;
using Sentry;
using System.Diagnostics;
using System.Collections.Generic;
using Microsoft.Win32;
using Microsoft.Shell;
using System.Windows.Interop;
using System.Windows;

namespace DalneRa
{
    public partial class App : Application, ISingleInstanceApp
    {
        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private static extern Boolean SetForegroundWindow(IntPtr hWnd);

        [System.Runtime.InteropServices.DllImport("User32.dll")]
        private static extern bool BringWindowToTop(IntPtr hWnd);
        private App()
        { 
            // App_Exit removes this handler again; SystemEvents is static and would otherwise keep
            // this App referenced.
            SystemEvents.SessionSwitch += new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
            this.Exit += new ExitEventHandler(App_Exit);
        }

        private void App_Exit(object sender, ExitEventArgs e)
        {
            // A new delegate over the same instance and method compares equal, so this removes the
            // handler added in the constructor.
            SystemEvents.SessionSwitch -= new SessionSwitchEventHandler(SystemEvents_SessionSwitch);
        }

        /// <summary>
        /// Holds the enum name of the latest SessionSwitchReason, such as SessionLock, and stays
        /// "Uninitialized" until the first switch event.
        /// </summary>
        public static string SessionSwitchReason = "Uninitialized";

        void SystemEvents_SessionSwitch(object sender, SessionSwitchEventArgs e)
        {
            SessionSwitchReason = e.Reason.ToString();
        }

        protected override void OnStartup(StartupEventArgs e)
        {
            bool slientLauch = false;
            foreach (var arg in e.Args)
            {
                // A substring match, so "--SilentLaunch" and "/SilentLaunch=1" both set the flag,
                // and the first match ends the scan.
                if (arg.Contains("SilentLaunch"))
                {
                    slientLauch = true;
                    break;
                }
            }
            // The window is neither stored nor shown here; the flag goes to its constructor.
            MainWindow window = new MainWindow(slientLauch);
        }

        private const string Unique = "DalneRa";

        [STAThread]
        public static void Main()
        {
            // Disposing the handle at the end of the using block flushes and closes the SDK, so
            // everything captured below falls inside it.
            using (SentrySdk.Init(o =>
            {
                // Tells which project in Sentry to send events to:
                o.Dsn = "https://00000000000000000000000000000000@o0.ingest.sentry.io/0";
                // Set TracesSampleRate to 1.0 to capture 100% of transactions for performance monitoring.
                o.TracesSampleRate = 1.0;
                // Enable global mode since this is a client app
                o.IsGlobalModeEnabled = true;
                // Set the release
                o.Release = "DalneRa@" + MainWindow.ZL_DALNERA_VERSION + "+" + MainWindow.ZL_BUILD_NUMBER;
                // automatic session tracking
                o.AutoSessionTracking = true;
            }))
            {
                // Set global user
                SentrySdk.ConfigureScope(scope =>
                {
                    // Every event carries the machine ID that the native patcher derives from the
                    // install directory.
                    var machineId = ObledexPatcher.GetMachineID(AppDomain.CurrentDomain.BaseDirectory);
                    scope.User = new SentryUser { Id = machineId };
                });

                try
                {
                    // Unique is both the single-instance key and the process name searched for
                    // below.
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
                        Process currentProc = Process.GetCurrentProcess();
                        // Process names exclude the .exe extension, so the other instance is found
                        // only while the executable is named DalneRa, and only the first process
                        // that is not this one is raised.
                        var list = new List<Process>(Process.GetProcessesByName(Unique));
                        foreach (Process p in list)
                        {
                            if (p.Id != currentProc.Id)
                            {
                                SetForegroundWindow(p.MainWindowHandle);
                                break;
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions from startup or the run loop end here and are reported with
                    // whatever MainWindow.AttachLog adds to the scope.
                    SentrySdk.CaptureException(ex, scope =>
                    {
                        MainWindow.AttachLog(scope);
                    });
                }
            }
        }

        public void RunObledexApp()
        {
            var mainWindow = Current.MainWindow as MainWindow;
            mainWindow.StartObledexApp();
        }

        public bool SignalExternalCommandLineArgs(IList<string> args)
        {
            // a second instance was started: restore this one

            MainWindow window = Current.MainWindow as MainWindow;
            // args are not read; a second launch only restores and raises the existing window, and
            // true is always returned.
            window.RestoreWindow();


            IntPtr windowHandle = new WindowInteropHelper(Current.MainWindow).Handle;
            // Bring the window to the front 
            BringWindowToTop(Process.GetCurrentProcess().MainWindowHandle);

            return true;
        }
    }
}
