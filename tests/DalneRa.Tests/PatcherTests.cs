/*
 * Exercises ObledexPatcher and LauncherSentryLogs inside each test's own temp folder. The
 * constructor makes a unique folder and resets the patcher, and Dispose clears PATCHER_SERVER_DIR
 * and deletes the folder. The tests cover log forwarding to Sentry until shutdown, the update
 * check against a server folder, creation of the download folder, and a failed prep that persists
 * until ResetPatcher.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using Sentry;
using Xunit;

namespace DalneRa.Tests
{
    /// <summary>
    /// Runs the launcher's patcher adapter and log forwarding against the Patcher.dll stand-in. The
    /// native state is global, so these tests share one class and run one at a time.
    /// </summary>
    public class PatcherTests : IDisposable
    {
        /// <summary>
        /// A fresh GUID per instance. xUnit builds a new instance for each test, so every test
        /// starts with an empty folder.
        /// </summary>
        private readonly string m_TempDir = Path.Combine(Path.GetTempPath(), "DalneRa.Tests." + Guid.NewGuid().ToString("N"));

        public PatcherTests()
        {
            Directory.CreateDirectory(m_TempDir);
            // Resets the patcher's global state, so a failure or setting from an earlier test does
            // not carry over.
            ObledexPatcher.ResetPatcher();
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable("PATCHER_SERVER_DIR", null);
            Directory.Delete(m_TempDir, true);
        }

        [Fact]
        public void ForwardsPatcherLinesAsSentryLogsUntilShutdown()
        {
            var logs = new List<SentryLog>();
            var options = new SentryOptions { Dsn = "http://key@127.0.0.1:9/1" };
            // Records each log and returns null, so Sentry drops the log instead of sending it.
            // The lock covers the callback running on another thread.
            options.SetBeforeSendLog(log =>
            {
                lock (logs) logs.Add(log);
                return null;
            });
            LauncherSentryLogs.Configure(options);
            using (SentrySdk.Init(options))
            {
                string machineId = ObledexPatcher.GetMachineID(AppDomain.CurrentDomain.BaseDirectory);
                LauncherSentryLogs.SetMachineId(machineId);
                LauncherSentryLogs.Start("1.2.3", "45");
                string downloadPath = Path.Combine(m_TempDir, "forwarded");
                // InitPatcher is expected to emit exactly one line. That line mentions the
                // download path and carries the component and machine_id attributes.
                ObledexPatcher.InitPatcher(downloadPath);

                SentryLog forwarded;
                lock (logs) forwarded = Assert.Single(logs);
                Assert.Contains(downloadPath, forwarded.Message);
                Assert.True(forwarded.TryGetAttribute("component", out object component));
                Assert.Equal("launcher", component);
                Assert.True(forwarded.TryGetAttribute("machine_id", out object forwardedMachineId));
                Assert.Equal(machineId, forwardedMachineId);

                LauncherSentryLogs.Shutdown();
                // After Shutdown, a second InitPatcher must forward nothing, so the count stays at
                // one.
                ObledexPatcher.InitPatcher(Path.Combine(m_TempDir, "after-shutdown"));
                lock (logs) Assert.Single(logs);
            }
        }

        [Fact]
        public async Task CheckFindsTheServerFilesThatDifferFromTheInstall()
        {
            string server = Path.Combine(m_TempDir, "server");
            string install = Path.Combine(m_TempDir, "install");
            Directory.CreateDirectory(Path.Combine(server, "data"));
            Directory.CreateDirectory(Path.Combine(install, "data"));
            File.WriteAllText(Path.Combine(server, "data", "level.bin"), "12345");
            // Points the patcher's server at this folder through the variable, which Dispose
            // clears.
            Environment.SetEnvironmentVariable("PATCHER_SERVER_DIR", server);
            ObledexPatcher.InitPatcher(Path.Combine(install, "Downloads"));
            ObledexPatcher.SetLocalUpdatePath(install);

            Assert.True(await ObledexPatcher.DoPatcherUpdateProcessCheck());
            Assert.True(ObledexPatcher.IsGameUpdateAvailable());
            Assert.True(ObledexPatcher.GetUpdateFiles());
            // Only level.bin differs, so the total is its five bytes.
            Assert.Equal(5UL, ObledexPatcher.GetBytesTotal());

            // The install copy now has the same size but different content, and the second check
            // is expected to report no update.
            File.WriteAllText(Path.Combine(install, "data", "level.bin"), "54321");
            Assert.True(await ObledexPatcher.DoPatcherUpdateProcessCheck());
            Assert.False(ObledexPatcher.IsGameUpdateAvailable());
        }

        [Fact]
        public void GetUpdateFilesDropsTheStaleMarkerAndCreatesTheDownloadFolderByItsExactName()
        {
            // Written to the working directory, which is where GetUpdateFiles is expected to
            // remove the marker from.
            File.WriteAllText("UPDATING.txt", "stale");
            // Cyrillic, Japanese and accented characters check that the folder name reaches the
            // file system unchanged.
            string downloadPath = Path.Combine(m_TempDir, "Загрузки ダウンロード é");
            ObledexPatcher.InitPatcher(downloadPath);

            Assert.True(ObledexPatcher.GetUpdateFiles());
            Assert.False(File.Exists("UPDATING.txt"));
            // The temp folder must then hold exactly this one folder, under the same name.
            Assert.Equal(new[] { downloadPath }, Directory.GetDirectories(m_TempDir));
        }

        [Fact]
        public void FailedPrepStaysFailedUntilReset()
        {
            // A file sits where a folder is needed, so the download folder cannot be created.
            string blocker = Path.Combine(m_TempDir, "not-a-folder");
            File.WriteAllText(blocker, "");
            ObledexPatcher.InitPatcher(Path.Combine(blocker, "Downloads"));

            Assert.False(ObledexPatcher.GetUpdateFiles());
            Assert.True(ObledexPatcher.DidUpdateFail());

            // The failure flag survives the failed GetUpdateFiles and is cleared by ResetPatcher.
            ObledexPatcher.ResetPatcher();
            Assert.False(ObledexPatcher.DidUpdateFail());
        }
    }
}
