/*
 * Wraps a native Patcher.dll that checks for, downloads, applies and verifies software updates,
 * and reports progress, failure details, versions, a machine ID and experimentation settings. Most
 * methods forward one call and convert its result: text goes in as string or StringBuilder, and
 * char pointers from the DLL are read as ANSI strings. The update steps share one static failure
 * flag. It is set whenever a step ends with the DLL reporting failure or files fail verification,
 * and only a finished download or ResetPatcher clears it. DidUpdateFail combines it with the DLL's
 * own flag.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows;
using System.Runtime.InteropServices;
using Sentry;

namespace DalneRa
{
    public static class ObledexPatcher
    {
        /// <summary>
        /// Sticky failure flag shared by the update steps; read through DidUpdateFail and
        /// FinishPatchProcess.
        /// </summary>
        private static bool m_bUpdateFailed = false;
        /// <summary>
        /// Written only by SetIsUpdating and ResetPatcher and read only by GetIsUpdating; the DLL
        /// never sees it.
        /// </summary>
        private static bool m_bIsUpdating = false;

        /// <summary>
        /// Imports marked Cdecl use that convention and the rest use the platform default, so a new
        /// import must match how its export is declared.
        /// </summary>
        [DllImport("Patcher.dll")] static extern void patcher_SetUserDataBasePath(string basePath);
        [DllImport("Patcher.dll")] static extern void patcher_Init(StringBuilder downloadPath);
        /// <summary>
        /// Booleans are marshalled as one byte (I1) rather than the default four-byte BOOL.
        /// </summary>
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.I1)] static extern bool patcher_InternetConnected();
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.I1)] static extern bool patcher_AvailabilityWasChecked();
        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] static extern bool patcher_SoftwareUpdateProcessCheck();
        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] static extern bool patcher_SoftwareUpdateProcessAvail();
        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] static extern bool patcher_SoftwareUpdateProcessPrep();
        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] static extern bool patcher_SoftwareUpdateProcessDownload();
        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)] [return: MarshalAs(UnmanagedType.I1)] static extern bool patcher_SoftwareUpdateProcessPatch();
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.I1)] static extern bool patcher_GetFailed();
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.I4)] static extern int patcher_GetFailed_Code();
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.I4)] static extern int patcher_GetFailed_SubCode();
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.I1)] static extern bool patcher_IsUpdateAvailable();
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.I1)] static extern bool patcher_VerifyLocalSoftwareFiles();
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.I4)] static extern int patcher_GetSoftwareUpdateFilesTotal();
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.I4)] static extern int patcher_GetSoftwareUpdateFilesRemaining();
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.I4)] static extern int patcher_GetSoftwareUpdateFilesCompleted();
        /// <summary>
        /// Byte counts come back as unsigned 64-bit values (U8), so totals above 4 GB are not cut
        /// short.
        /// </summary>
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.U8)] static extern ulong patcher_GetSoftwareUpdateBytesCompleted();
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.U8)] static extern ulong patcher_GetSoftwareUpdateBytesTotal();
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.U8)] static extern ulong patcher_GetSoftwareUpdateBytesRemaining();
        /// <summary>
        /// The pointer belongs to the DLL; it is only read with PtrToStringAnsi and never freed
        /// here.
        /// </summary>
        [DllImport("Patcher.dll")] static extern IntPtr patcher_GetSoftwareUpdateCurFileName();
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.I4)] static extern int patcher_GetSoftwareUpdateCurFileLengthCompleted();
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.I1)] static extern bool patcher_IsLauncherUpdateAvailable();
        [DllImport("Patcher.dll")] static extern IntPtr patcher_GetLauncherUpdateURL();
        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)] static extern void patcher_SetSoftwareUpdateProcessLocalPath(string localPath);
        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)] static extern void patcher_SetSoftwareUpdateProcessServerDownloadURL(StringBuilder dlUrl);
        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)] static extern void patcher_SetSoftwareUpdateProcessServerDownloadVerCur(StringBuilder dlVerCur);
        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)]static extern void patcher_GetVerCur(StringBuilder verCur);
        [DllImport("Patcher.dll")] static extern void patcher_GetVerNew(StringBuilder verNew);
        [DllImport("Patcher.dll")] static extern void patcher_GetMachineID(StringBuilder machineID, StringBuilder installDir);
        [DllImport("Patcher.dll")] static extern void patcher_SoftwareUpdateProcessReset();
        [DllImport("Patcher.dll", CharSet = CharSet.Ansi)] static extern IntPtr patcher_GetLocalDownloadPath();
        [DllImport("Patcher.dll", CharSet = CharSet.Ansi)] static extern IntPtr patcher_GetLocalUpdatePath();
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.I4)] static extern int patcher_GetFailed_Line();
        [DllImport("Patcher.dll", CharSet = CharSet.Ansi)] static extern IntPtr patcher_GetFailed_File();
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.I1)] static extern bool patcher_SoftwareUpdateProcessIsPatching();
        [DllImport("Patcher.dll")] [return: MarshalAs(UnmanagedType.I1)] static extern bool patcher_SoftwareUpdateProcessIsMandatoryUpdate();
        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)] static extern void patcher_CheckExperimentation(StringBuilder baseUrl, StringBuilder installDir);
        [DllImport("Patcher.dll", CharSet = CharSet.Ansi)] static extern IntPtr patcher_GetExperimentationVerCur();
        [DllImport("Patcher.dll", CharSet = CharSet.Ansi)] static extern IntPtr patcher_GetExperimentationConfigCommand();
        [DllImport("Patcher.dll", CharSet = CharSet.Ansi)] static extern IntPtr patcher_GetExperimentationConfigExe();
        [DllImport("Patcher.dll", CharSet = CharSet.Ansi)] static extern int patcher_GetExperimentationUpdateInterval();

        public static void SetUserDataBasePath(string basePath)
        {
            patcher_SetUserDataBasePath(basePath);
        }

        public static void SetLocalUpdatePath(string localPath)
        {
            patcher_SetSoftwareUpdateProcessLocalPath(localPath);
        }

        public static void InitPatcher(string downloadPath)
        {
            // Passing a StringBuilder marshals the path as a character buffer that starts with
            // this text.
            StringBuilder dlPath = new StringBuilder(downloadPath);
            patcher_Init(dlPath);
        }

        public static void SetSoftwareUpdateDownloadURL(string dlUrl)
        {
            StringBuilder dlPath = new StringBuilder(dlUrl);
            patcher_SetSoftwareUpdateProcessServerDownloadURL(dlPath);
        }

        public static void SetSoftwareUpdateDownloadVerCur(string dlVerCur)
        {
            StringBuilder dlPath = new StringBuilder(dlVerCur);
            patcher_SetSoftwareUpdateProcessServerDownloadVerCur(dlPath);
        }

        public static string GetCurrentFileName()
        {
            // A null pointer gives null here, which is reported as no file.
            var str = Marshal.PtrToStringAnsi(patcher_GetSoftwareUpdateCurFileName());

            // Only names containing "data" are reported: "data/pack01.bin" is returned, while
            // "launcher.exe" gives an empty string, as does null.
            if (str == null || !str.Contains("data"))
            {
                return "";
            }
            return str;
        }

        public static string GetLocalDownloadPath()
        {
            var str = patcher_GetLocalDownloadPath();
            var retVal = Marshal.PtrToStringAnsi(str);
            
            // Null and empty both come back as an empty string, so callers never get null from
            // this method.
            if (string.IsNullOrEmpty(retVal))
            {
                return "";
            }
            return retVal;
        }

        public static string GetLocalUpdatePath()
        {
            var str = patcher_GetLocalUpdatePath();
            var retVal = Marshal.PtrToStringAnsi(str);

            if (string.IsNullOrEmpty(retVal))
            {
                return "";
            }
            return retVal;
        }

        public static bool GetIsUpdating()
        {
            return m_bIsUpdating;
        }

        public static void SetIsUpdating(bool isUpdating)
        {
            m_bIsUpdating = isUpdating;
        }

        public static bool InternetConnected()
        {
            return patcher_InternetConnected();
        }

        public static ulong GetBytesTotal()
        {
            return patcher_GetSoftwareUpdateBytesTotal();
        }

        public static ulong GetBytesCompleted()
        {
            return patcher_GetSoftwareUpdateBytesCompleted();
        }

        public static ulong GetBytesRemaining()
        {
            return patcher_GetSoftwareUpdateBytesRemaining();
        }

        public static int GetTotalNumOfFiles()
        {
            return patcher_GetSoftwareUpdateFilesTotal();
        }

        public static int GetRemainingNumOfFiles()
        {
            return patcher_GetSoftwareUpdateFilesRemaining();
        }

        public static int GetNumOfFilesCompleted()
        {
            return patcher_GetSoftwareUpdateFilesCompleted();
        }

        public static int GetFailedCode()
        {
            return patcher_GetFailed_Code();
        }

        public static int GetFailedSubCode()
        {
            return patcher_GetFailed_SubCode();
        }

        public static int GetFailedLine()
        {
            return patcher_GetFailed_Line();
        }

        public static string GetFailedFile()
        {
            // Unlike the path getters, a null pointer gives null here rather than an empty string.
            var str = patcher_GetFailed_File();
            var retVal = Marshal.PtrToStringAnsi(str);
            return retVal;
        }

        // gets the update files
        public static bool GetUpdateFiles()
        {
            // If this file exists, then we failed our last update. Get rid of it.
            if (File.Exists("UPDATING.txt"))
            {
                // The name is relative, so it is resolved against the current working directory,
                // which need not be the install directory.
                File.Delete("UPDATING.txt");
            }
            // Polls the preparation step every millisecond until it reports completion. The only
            // other exit is the DLL reporting failure, which sets the shared flag, so the calling
            // thread is blocked for the whole step.
            while (!patcher_SoftwareUpdateProcessPrep())
            {
                if (patcher_GetFailed())
                {
                    m_bUpdateFailed = true;
                    return false;
                }
                Thread.Sleep(1);
            }
            return true;
        }

        public static bool DoPatcherUpdateProcessCheck()
        {
            // Same polling pattern as GetUpdateFiles, applied to the update check step.
            while (!patcher_SoftwareUpdateProcessCheck())
            {
                if (patcher_GetFailed())
                {
                    m_bUpdateFailed = true;
                    return false;
                }
                Thread.Sleep(1);
            }
            return true;
        }

        public static bool IsGameUpdateAvailable()
        {
            // A single call with no polling and no failure check.
            return patcher_SoftwareUpdateProcessAvail();
        }

        // Updates the patch files
        public static bool UpdatePatching(Window owner)
        {
            // The result is inverted. While the download step returns false, this returns true
            // without checking for failure. Once the step returns true, this returns false and
            // sets or clears the shared flag from patcher_GetFailed. A caller that loops while
            // this returns true then reads DidUpdateFail to tell success from failure.
            var retVal = patcher_SoftwareUpdateProcessDownload();
            if (!retVal)
            {
                return true;
            }
            if (patcher_GetFailed())
            {
                m_bUpdateFailed = true;
                return false;
            }
            // Done
            m_bUpdateFailed = false;
            return false;
        }

        public static bool DidUpdateFail()
        {
            // True if either this class or the DLL recorded a failure, so the DLL's flag still
            // counts after a finished download has cleared the managed one.
            return m_bUpdateFailed || patcher_GetFailed();
        }
        
        public static bool MoveDownloadedFiles()
        {
            // The patch step's own return value is ignored; success depends only on
            // patcher_GetFailed afterwards.
            patcher_SoftwareUpdateProcessPatch();
            if (patcher_GetFailed())
            {
                m_bUpdateFailed = true;
                return false;
            }
            return true;
        }

        public static bool FinishPatchProcess(Window owner)
        {
            if(File.Exists("UPDATING.txt"))
            {
                File.Delete("UPDATING.txt");
            }
            // Any failure recorded by an earlier step skips verification and returns false; the
            // marker file is removed in both cases.
            if (m_bUpdateFailed)
            {
                return false;
            }
            else
            {
                // Files that fail verification fail the update.
                if (!patcher_VerifyLocalSoftwareFiles())
                {
                    m_bUpdateFailed = true;
                    return false;
                }
                return true;
            }
        }
        
        public static bool IsLauncherUpdateAvailable()
        {
            return patcher_IsLauncherUpdateAvailable();
        }

        public static string GetLauncherUpdateURL()
        {
            var str = patcher_GetLauncherUpdateURL();
            // A null pointer gives null here, not an empty string.
            var retVal = Marshal.PtrToStringAnsi(str);
            return retVal;
        }

        public static string GetCurrentVersion()
        {
            StringBuilder verCur = new StringBuilder(100);
            // The DLL writes the version into this 100-character buffer, and ToString returns what
            // it left there.
            patcher_GetVerCur(verCur);
            return verCur.ToString();
        }

        public static string GetNewVersion()
        {
            StringBuilder verNew = new StringBuilder(100);
            patcher_GetVerNew(verNew);
            return verNew.ToString();
        }

        public static string GetMachineID(string installDir)
        {
            StringBuilder machindID = new StringBuilder(100);
            StringBuilder dir = new StringBuilder(installDir);
            // Same 100-character buffer approach; App.Main passes the application base directory
            // as installDir.
            patcher_GetMachineID(machindID, dir);
            return machindID.ToString();
        }

        public static void ResetPatcher()
        {
            // Resets the DLL's update process and both managed flags together, so a new attempt
            // starts without a stale failure.
            patcher_SoftwareUpdateProcessReset();
            m_bUpdateFailed = false;
            m_bIsUpdating = false;
        }
        
        public static bool IsPatching()
        {
            return patcher_SoftwareUpdateProcessIsPatching();
        }

        public static bool IsMandatoryUpdate()
        {
            return patcher_SoftwareUpdateProcessIsMandatoryUpdate();
        }

        public static void CheckExperimentation(string baseUrl, string installDir)
        {
            StringBuilder dlBaseUrl = new StringBuilder(baseUrl);
            StringBuilder instalPath = new StringBuilder(installDir);
            // Nothing is returned here; the GetExperimentation getters read results from the DLL,
            // and each returns null if the DLL gives a null pointer.
            patcher_CheckExperimentation(dlBaseUrl, instalPath);
        }

        public static string GetExperimentationVerCur()
        {
            var str = patcher_GetExperimentationVerCur();
            var retVal = Marshal.PtrToStringAnsi(str);
            return retVal;
        }

        public static string GetExperimentationConfigCommand()
        {
            var str = patcher_GetExperimentationConfigCommand();
            var retVal = Marshal.PtrToStringAnsi(str);
            return retVal;
        }

        public static string GetExperimentationConfigExe()
        {
            var str = patcher_GetExperimentationConfigExe();
            var retVal = Marshal.PtrToStringAnsi(str);
            return retVal;
        }

        // Returns 1 if unable to get such data
        public static int GetExperimentationUpdateInterval()
        {
            var updateTime = patcher_GetExperimentationUpdateInterval();
            // For example, 0 or -5 becomes 1, while 30 is returned unchanged.
            if(updateTime <= 0)
            {
                return 1;
            }
            return updateTime;
        }
    }
}
