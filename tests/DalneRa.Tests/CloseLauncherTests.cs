using System;
using System.Diagnostics;
using System.IO;
using Xunit;

namespace DalneRa.Tests
{
    public class CloseLauncherTests
    {
        [Fact]
        public void EndsTheRunningLauncherAndExitsZero()
        {
            // A copy of sleep named after the launcher stands in for a running DalneRa.exe.
            string launcher = Path.Combine(Path.GetTempPath(), "DalneRa");
            File.Copy("/bin/sleep", launcher, true);
            using (Process running = Process.Start(launcher, "60"))
            using (Process closer = Process.Start(new ProcessStartInfo("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CloseLauncher.exe")) { UseShellExecute = false }))
            {
                Assert.True(closer.WaitForExit(30000));
                Assert.Equal(0, closer.ExitCode);
                Assert.True(running.WaitForExit(5000));
            }
        }
    }
}
