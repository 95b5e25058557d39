/*
 * Forwards log lines from the native patcher into Sentry structured logs, tagged with launcher
 * details. Configure must run while Sentry options are built: it binds three SentryLog property
 * setters by reflection and enables logs only if all bind. Start stores version and build and
 * registers the native sink. Forward stamps each record from that shared state. Shutdown detaches
 * the sink and flushes once per Start.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using Sentry;
using Sentry.Extensibility;

namespace DalneRa
{
    internal static class LauncherSentryLogs
    {
        /// <summary>
        /// Held in a static field so the delegate behind the function pointer given to native code
        /// stays reachable and is not collected while the sink is registered.
        /// </summary>
        static readonly ObledexPatcher.LogSink Sink = ForwardNative;
        static readonly string SessionId = Guid.NewGuid().ToString("N");
        static Action<SentryLog, DateTimeOffset> SetTimestamp;
        static Action<SentryLog, string> SetTemplate;
        static Action<SentryLog, ImmutableArray<KeyValuePair<string, object>>> SetParameters;
        static string machineId;
        static string version;
        static string build;
        static int started;

        // Keep compile-time reads of Sentry's log property setters out of the launcher.
        static Action<SentryLog, T> LogSetter<T>(string property)
        {
            // A missing property makes GetProperty return null and .SetMethod throw; Configure
            // catches that and disables logs.
            return (Action<SentryLog, T>)Delegate.CreateDelegate(
                typeof(Action<SentryLog, T>),
                typeof(SentryLog).GetProperty(property).SetMethod);
        }

        internal static void Configure(SentryOptions options)
        {
            try
            {
                SetTimestamp = LogSetter<DateTimeOffset>("Timestamp");
                SetTemplate = LogSetter<string>("Template");
                SetParameters = LogSetter<ImmutableArray<KeyValuePair<string, object>>>("Parameters");
                options.EnableLogs = true;
            }
            catch (Exception ex)
            {
                // SetParameters is assigned last on success, so Start treats a non-null value as
                // proof that all three setters bound.
                SetParameters = null;
                options.EnableLogs = false;
                Debug.WriteLine("Launcher Sentry log configuration failed: " + ex.Message);
            }
        }

        internal static void Start(string launcherVersion, string launcherBuild)
        {
            if (SetParameters == null)
                return;
            version = launcherVersion;
            build = launcherBuild;
            ObledexPatcher.SetLogSink(Sink);
            // Shutdown swaps this back to 0, so it acts only after a Start and at most once per
            // Start.
            Interlocked.Exchange(ref started, 1);
        }

        internal static void SetMachineId(string value)
        {
            // Blank input or the literal "0" clears the id, so Forward omits the machine_id
            // attribute.
            machineId = string.IsNullOrWhiteSpace(value) || value == "0" ? null : value;
        }

        static void ForwardNative(IntPtr body, double timestamp)
        {
            try
            {
                // Exceptions are caught here so none propagate back into the native caller of the
                // callback.
                Forward(ObledexPatcher.FromNativeUtf8(body), timestamp);
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Launcher Sentry log forwarding failed: " + ex.Message);
            }
        }

        internal static void Forward(string body, double timestamp)
        {
            SentrySdk.Logger.LogInfo(log =>
            {
                // timestamp is seconds since the Unix epoch with a fraction; 1.5 gives the epoch
                // plus 1.5 seconds.
                SetTimestamp(log, DateTimeOffset.FromUnixTimeMilliseconds(0).AddSeconds(timestamp));

                // The message is built from "{0}" with body as its argument, so braces in body are
                // not read as placeholders; clearing Template and Parameters keeps that template
                // and argument off the stored record.
                SetTemplate(log, null);
                SetParameters(log, ImmutableArray<KeyValuePair<string, object>>.Empty);
                log.SetAttribute("component", "launcher");
                log.SetAttribute("launcher.platform", "windows");
                log.SetAttribute("os.name", "Windows");
                log.SetAttribute("launcher.version", version);
                log.SetAttribute("launcher.build", build);
                log.SetAttribute("launcher.session_id", SessionId);
                if (!string.IsNullOrEmpty(machineId))
                    log.SetAttribute("machine_id", machineId);
                log.SetAttribute("launcher.log.timestamp", timestamp);
            }, "{0}", body);
        }

        internal static void Shutdown()
        {
            if (Interlocked.Exchange(ref started, 0) == 0)
                return;
            ObledexPatcher.ClearLogSink();
            try
            {
                SentrySdk.FlushAsync(TimeSpan.FromSeconds(2)).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                Debug.WriteLine("Launcher Sentry log flush failed: " + ex.Message);
            }
        }
    }
}
