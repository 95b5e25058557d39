/*
 * Starts two long-sleeping processes whose executables are named DalneRa and ObledexApp, then runs
 * CloseLauncher.exe under mono. Passing requires CloseLauncher to exit with code 0 within 30
 * seconds and both processes to end within five seconds each.
 */
using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DalneRa.Tests
{
    public class CloseLauncherTests
    {
        [Fact]
        public void EndsTheRunningLauncherAndGameAndExitsZero()
        {
            // Copies of sleep named after the launcher and the game stand in for a running DalneRa.exe and ObledexApp.exe.
            string launcher = Path.Combine(Path.GetTempPath(), "DalneRa");
            string game = Path.Combine(Path.GetTempPath(), "ObledexApp");
            // Overwrite is true, so a copy left by an earlier run is replaced.
            File.Copy("/bin/sleep", launcher, true);
            File.Copy("/bin/sleep", game, true);
            using (Process runningLauncher = Process.Start(launcher, "60"))
            using (Process runningGame = Process.Start(game, "60"))
            using (Process closer = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloseLauncher.exe")) { UseShellExecute = false }))
            {
                Assert.True(closer.WaitForExit(30000));
                Assert.Equal(0, closer.ExitCode);
                Assert.True(runningLauncher.WaitForExit(5000));
                Assert.True(runningGame.WaitForExit(5000));
            }
        }
    }
}
