/*
 * Gathers the processor, graphics adapter, operating system and computer model names from WMI into
 * a dictionary keyed by fixed DALNERA_WINDOWS_ names. Each query keeps only the first usable
 * instance. Any exception ends the remaining queries, is logged locally and sent to Sentry, and
 * the method returns whatever was collected so far.
 */
using System;
using System.Collections.Generic;
using System.Management;


namespace DalneRa
{
    class ObledexNetwork
    {
        /// <summary>
        /// Exceptions from the queries are caught here, so the result may be empty or partial and
        /// callers cannot rely on all four keys being present.
        /// </summary>
        public static Dictionary<string, string> CollectSystemInfo()
        {
            Dictionary<string, string> info = new Dictionary<string, string>();
            try
            {
                ManagementObjectSearcher cpu = new ManagementObjectSearcher("SELECT * FROM Win32_Processor");
                foreach (ManagementObject mo in cpu.Get())
                {
                    // A null property makes ToString throw, which is caught below and stops every
                    // later query.
                    string name = mo["Name"].ToString();
                    info.Add("DALNERA_WINDOWS_PROCESSOR_NAME", name);
                    // Break keeps only the first processor, which also prevents Add from throwing
                    // on a duplicate key.
                    break;
                }

                ManagementObjectSearcher gpu = new ManagementObjectSearcher("SELECT * FROM Win32_VideoController");
                foreach (ManagementObject mo in gpu.Get())
                {
                    // Adapters without a current colour depth or horizontal resolution are
                    // skipped, so the first one reporting an active display mode is taken. If none
                    // qualifies, no GPU key is added.
                    if (mo["CurrentBitsPerPixel"] != null && mo["CurrentHorizontalResolution"] != null)
                    {
                        string name = mo["Name"].ToString();
                        info.Add("DALNERA_WINDOWS_GPU", name);
                        break;
                    }
                }

                ManagementObjectSearcher os = new ManagementObjectSearcher("SELECT * FROM Win32_OperatingSystem");
                foreach (ManagementObject mo in os.Get())
                {
                    string name = mo["Caption"].ToString();
                    info.Add("DALNERA_WINDOWS_OS_NAME", name);
                    break;
                }

                ManagementObjectSearcher model = new ManagementObjectSearcher("SELECT * FROM Win32_ComputerSystem");
                foreach (ManagementObject mo in model.Get())
                {
                    string modelid = mo["Model"].ToString();
                    info.Add("DALNERA_WINDOWS_MODEL_ID", modelid);
                    break;
                }
            }
            catch (Exception e)
            {
                MainWindow.Log("Launcher: CollectSystemInfo " + e.ToString());
                // Sent at Info level with the application log attached through
                // MainWindow.AttachLog.
                Sentry.SentrySdk.CaptureMessage("ErrorLog: CollectSystemInfo " + e.ToString(), scope =>
                {
                    MainWindow.AttachLog(scope);
                }, Sentry.SentryLevel.Info);
            }
            return info;
        }
    }
}
