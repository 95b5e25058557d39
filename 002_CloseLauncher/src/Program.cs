/*
 * Ends every running process whose lowercased name matches one of two fixed names, waiting for
 * each to exit, then returns 0.
 */
using System;

namespace CloseLauncher
{
    class Program
    {
        static int Main(string[] args)
        {
            foreach (var process in System.Diagnostics.Process.GetProcesses())
            {
                if (process.ProcessName.ToLower() == "dalnera")
                {
                    process.Kill();
                    // Waiting here means Main returns only after each matched process has actually
                    // exited.
                    process.WaitForExit();
                }
                if (process.ProcessName.ToLower() == "obledexapp")
                {
                    process.Kill();
                    process.WaitForExit();
                }
            }
            return 0;
        }
    }
}
