/*
 * Exposes the native patcher library to the launcher through P/Invoke. Strings go in as
 * null-terminated UTF-8 byte arrays and come back either as pointers to native-owned UTF-8 text or
 * as caller-sized StringBuilder buffers. An update run calls GetUpdateFiles to poll preparation,
 * awaits DoPatcherUpdateProcessCheck, calls UpdatePatching repeatedly until it returns false, then
 * MoveDownloadedFiles and FinishPatchProcess. These steps share the m_bUpdateFailed flag, which
 * DidUpdateFail merges with the native failure state. A native log callback can also be registered
 * and cleared for LauncherSentryLogs.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows;
using System.Threading;
using System.Threading.Tasks;

namespace DalneRa
{
    /// <summary>
    /// Thin C# adapter over Patcher.dll. C# only drives the high-level steps
    /// (UpdateProcessPrep -> ProcessDownload -> ProcessPatch), polls progress,
    /// and owns UPDATING.txt.
    /// </summary>
    public static class ObledexPatcher
    {
        /// <summary>
        /// Cdecl must match the native callback convention; body points to UTF-8 text that
        /// LauncherSentryLogs decodes with FromNativeUtf8, and timestamp is in seconds.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        internal delegate void LogSink(IntPtr body, double timestamp);

        /// <summary>
        /// Native code keeps only the function pointer, so the caller must keep the delegate
        /// referenced until ClearLogSink runs.
        /// </summary>
        [DllImport("Patcher.dll", EntryPoint = "patcher_SetLogSink", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void SetLogSink(LogSink sink);

        [DllImport("Patcher.dll", EntryPoint = "patcher_ResolveLogSink", CallingConvention = CallingConvention.Cdecl)]
        static extern void patcher_ResolveLogSink(int enabled);

        [DllImport("Patcher.dll", EntryPoint = "patcher_ClearLogSink", CallingConvention = CallingConvention.Cdecl)]
        internal static extern void ClearLogSink();

        /// <summary>
        /// Both strings go through ToNativeUtf8 and the flag is passed as 1 or 0; any nonzero
        /// result reads as true.
        /// </summary>
        [DllImport("Patcher.dll", EntryPoint = "patcher_GetSentryLogsEnabled", CallingConvention = CallingConvention.Cdecl)]
        static extern int patcher_GetSentryLogsEnabled(byte[] serverUrl, byte[] installDir, int online);

        internal static void ResolveLogSink(bool enabled)
        {
            patcher_ResolveLogSink(enabled ? 1 : 0);
        }

        internal static bool GetSentryLogsEnabled(string serverUrl, string installDir, bool online)
        {
            return patcher_GetSentryLogsEnabled(ToNativeUtf8(serverUrl), ToNativeUtf8(installDir), online ? 1 : 0) != 0;
        }

        /// <summary>
        /// A byte array marshals as a pointer to its first element for the call's duration, so the
        /// extra zero byte is the C string terminator. Null becomes "" and yields a single zero
        /// byte; "ab" yields three bytes ending in zero.
        /// </summary>
        static byte[] ToNativeUtf8(string value)
        {
            if (value == null) value = "";
            byte[] utf8 = System.Text.Encoding.UTF8.GetBytes(value);
            byte[] nullTerminated = new byte[utf8.Length + 1];
            Array.Copy(utf8, nullTerminated, utf8.Length);
            return nullTerminated;
        }

        /// <summary>
        /// The memory stays owned by the native side: it is only read and copied, never freed.
        /// Bytes h, i, 0 give length 2 and "hi". A null pointer and an empty string both return "".
        /// </summary>
        internal static string FromNativeUtf8(IntPtr nativeString)
        {
            if (nativeString == IntPtr.Zero)
                return "";
            int length = 0;
            while (Marshal.ReadByte(nativeString, length) != 0) length++;
            if (length == 0)
                return "";
            byte[] bytes = new byte[length];
            Marshal.Copy(nativeString, bytes, 0, length);
            return System.Text.Encoding.UTF8.GetString(bytes);
        }

        [DllImport("Patcher.dll")]
        static extern void patcher_SetUserDataBasePath(byte[] basePath);

        /// <summary>
        /// Leaving appFolderPath out passes null, which marshals as a null pointer.
        /// </summary>
        [DllImport("Patcher.dll")]
        static extern void patcher_Init(byte[] downloadPath, byte[] appFolderPath = null);

        /// <summary>
        /// I1 reads the native result as a one-byte bool instead of the default four-byte Windows
        /// BOOL.
        /// </summary>
        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool patcher_InternetConnected();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool patcher_AvailabilityWasChecked();

        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool patcher_SoftwareUpdateProcessCheck();

        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool patcher_SoftwareUpdateProcessAvail();

        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool patcher_SoftwareUpdateProcessPrep();

        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool patcher_SoftwareUpdateProcessDownload();

        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool patcher_SoftwareUpdateProcessPatch();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool patcher_GetFailed();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int patcher_GetFailed_Code();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int patcher_GetFailed_SubCode();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int patcher_GetFailed_OsError();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.U4)]
        static extern uint patcher_GetFailed_Win32Error();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int patcher_GetFailed_Operation();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool patcher_IsUpdateAvailable();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool patcher_VerifyLocalSoftwareFiles();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int patcher_GetSoftwareUpdateFilesTotal();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int patcher_GetSoftwareUpdateFilesRemaining();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int patcher_GetSoftwareUpdateFilesCompleted();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.U8)]
        static extern ulong patcher_GetSoftwareUpdateBytesCompleted();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.U8)]
        static extern ulong patcher_GetSoftwareUpdateBytesTotal();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.U8)]
        static extern ulong patcher_GetSoftwareUpdateBytesRemaining();

        // Returns a pointer to the patcher's internal UTF-8 buffer. Marshal as
        // IntPtr so .NET does not attempt to free memory it does not own.
        [DllImport("Patcher.dll")]
        static extern IntPtr patcher_GetSoftwareUpdateCurFileName();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int patcher_GetSoftwareUpdateCurFileLengthCompleted();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool patcher_IsLauncherUpdateAvailable();

        [DllImport("Patcher.dll")]
        static extern IntPtr patcher_GetLauncherUpdateURL();

        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void patcher_SetSoftwareUpdateProcessLocalPath(byte[] localPath);

        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void patcher_SetSoftwareUpdateProcessServerDownloadURL(byte[] dlUrl);

        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void patcher_SetSoftwareUpdateProcessServerDownloadVerCur(byte[] dlVerCur);

        /// <summary>
        /// The native side writes into the caller's buffer; GetCurrentVersion, GetNewVersion and
        /// GetMachineID each allocate a capacity of 100.
        /// </summary>
        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void patcher_GetVerCur(System.Text.StringBuilder verCur);

        [DllImport("Patcher.dll")]
        static extern void patcher_GetVerNew(System.Text.StringBuilder verNew);

        [DllImport("Patcher.dll")]
        static extern void patcher_GetMachineID(System.Text.StringBuilder machineID, byte[] installDir);


        [DllImport("Patcher.dll")]
        static extern void patcher_SoftwareUpdateProcessReset();

        [DllImport("Patcher.dll")]
        static extern IntPtr patcher_GetLocalDownloadPath();

        [DllImport("Patcher.dll")]
        static extern IntPtr patcher_GetLocalUpdatePath();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I4)]
        static extern int patcher_GetFailed_Line();

        [DllImport("Patcher.dll")]
        static extern IntPtr patcher_GetFailed_File();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool patcher_SoftwareUpdateProcessIsPatching();

        [DllImport("Patcher.dll")]
        [return: MarshalAs(UnmanagedType.I1)]
        static extern bool patcher_SoftwareUpdateProcessIsMandatoryUpdate();

        [DllImport("Patcher.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern void patcher_CheckExperimentation(byte[] baseUrl, byte[] installDir);

        [DllImport("Patcher.dll")]
        static extern IntPtr patcher_GetExperimentationVerCur();

        [DllImport("Patcher.dll")]
        static extern IntPtr patcher_GetExperimentationConfigCommand();

        [DllImport("Patcher.dll")]
        static extern IntPtr patcher_GetExperimentationConfigExe();

        [DllImport("Patcher.dll")]
        static extern int patcher_GetExperimentationUpdateInterval();

        /// <summary>
        /// Sticky failure flag. The poll loops set it on native failure, and FinishPatchProcess on
        /// failed verification. Only a successful download finish and ResetPatcher clear it.
        /// </summary>
        private static bool m_bUpdateFailed = false;
        /// <summary>
        /// Set only through SetIsUpdating and cleared by ResetPatcher; no patcher step here reads
        /// or writes it.
        /// </summary>
        private static bool m_bIsUpdating = false;

        /// <summary>
        /// Native failed-operation buckets.
        /// </summary>
        private enum FailedOperation
        {
            /// <summary>
            /// Values must match the native operation codes; GetFailedOperation maps every other
            /// value to null.
            /// </summary>
            None = 0,
            PathDecode = 1,
            DirectoryCreate = 2,
            FileOpen = 3,
        }

        public static void SetUserDataBasePath(string basePath)
        {
            patcher_SetUserDataBasePath(ToNativeUtf8(basePath));
        }

        /// <summary>
        /// Sets the install directory the patcher verifies and patches against.
        /// </summary>
        public static void SetLocalUpdatePath(string localPath)
        {
            patcher_SetSoftwareUpdateProcessLocalPath(ToNativeUtf8(localPath));
        }

        /// <summary>
        /// Initializes the patcher with the download path; no app folder path
        /// is passed.
        /// </summary>
        public static void InitPatcher(string downloadPath)
        {
            patcher_Init(ToNativeUtf8(downloadPath));
        }

        /// <summary>
        /// Overrides the manifest download URL.
        /// </summary>
        public static void SetSoftwareUpdateDownloadURL(string dlUrl)
        {
            patcher_SetSoftwareUpdateProcessServerDownloadURL(ToNativeUtf8(dlUrl));
        }

        public static void SetSoftwareUpdateDownloadVerCur(string dlVerCur)
        {
            patcher_SetSoftwareUpdateProcessServerDownloadVerCur(ToNativeUtf8(dlVerCur));
        }

        public static string GetCurrentFileName()
        {
            // Contains is an ordinal, case-sensitive match anywhere in the path, so "Data\x" is
            // hidden while any path containing "data" in lowercase is reported.
            string curFileName = FromNativeUtf8(patcher_GetSoftwareUpdateCurFileName());

            // Only report file paths from inside a data folder
            if (!curFileName.Contains("data"))
            {
                return "";
            }
            return curFileName;
        }

        public static string GetLocalDownloadPath()
        {
            return FromNativeUtf8(patcher_GetLocalDownloadPath());
        }

        public static string GetLocalUpdatePath()
        {
            return FromNativeUtf8(patcher_GetLocalUpdatePath());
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

        /// <summary>
        /// These getters read the detail of the native failure; they are meant for use after a step
        /// has reported one.
        /// </summary>
        public static int GetFailedCode() { return patcher_GetFailed_Code(); }
        public static int GetFailedSubCode() { return patcher_GetFailed_SubCode(); }

        public static int GetFailedOsError() { return patcher_GetFailed_OsError(); }

        public static uint GetFailedWin32Error() { return patcher_GetFailed_Win32Error(); }

        /// <summary>
        /// Low-level failed operation bucket, or null when unset/unknown.
        /// </summary>
        public static string GetFailedOperation()
        {
            // Casting any int to the enum succeeds, so 0 and unlisted codes reach the default
            // branch and return null.
            switch ((FailedOperation)patcher_GetFailed_Operation())
            {
                case FailedOperation.PathDecode:
                    return "path.decode";
                case FailedOperation.DirectoryCreate:
                    return "directory.create";
                case FailedOperation.FileOpen:
                    return "file.open";
                default:
                    return null;
            }
        }

        public static int GetFailedLine() { return patcher_GetFailed_Line(); }

        public static string GetFailedFile()
        {
            return FromNativeUtf8(patcher_GetFailed_File());
        }

        /// <summary>
        /// The marker is a relative path, so it resolves against the process's current working
        /// directory.
        /// </summary>
        public static bool GetUpdateFiles()
        {
            // Stale marker from any prior (possibly failed) patch — drop it
            // before we start a new operation.
            if (File.Exists("UPDATING.txt"))
            {
                File.Delete("UPDATING.txt");
            }

            // Blocks the calling thread, sleeping about 1 ms per pass, until preparation reports
            // done; the failure check comes first so a failed preparation ends the loop instead of
            // spinning.
            while (!patcher_SoftwareUpdateProcessPrep())
            {
                // Abort if a fatal native error is pending.
                if (patcher_GetFailed()) { m_bUpdateFailed = true; return false; }
                Thread.Sleep(1);
            }
            return true;
        }

        /// <summary>
        /// Polls the native update check until it completes. Returns false if
        /// the patcher reports a failure.
        /// </summary>
        public static async Task<bool> DoPatcherUpdateProcessCheck()
        {
            // Same polling pattern as GetUpdateFiles, but awaits a 10 ms delay so the calling
            // thread is not blocked.
            while (!patcher_SoftwareUpdateProcessCheck())
            {
                if (patcher_GetFailed()) { m_bUpdateFailed = true; return false; }
                await Task.Delay(10);
            }
            return true;
        }

        public static bool IsGameUpdateAvailable()
        {
            return patcher_SoftwareUpdateProcessAvail();
        }

        // Drives the native patcher's download step.
        // Returns true when the download is still running ("not yet done") and
        // false when it has finished (success or failure).
        public static bool UpdatePatching(Window owner)
        {
            // Each call advances the download once and does not wait; a done step is then split
            // into failure or success by the native failure flag.
            bool isDone = patcher_SoftwareUpdateProcessDownload();
            if (isDone)
            {
                if (patcher_GetFailed()) { m_bUpdateFailed = true; return false; }
                m_bUpdateFailed = false;
                return false;
            }
            return true;
        }

        public static bool DidUpdateFail()
        {
            // Also reports a native failure that no poll loop has yet copied into the sticky flag.
            return m_bUpdateFailed || patcher_GetFailed();
        }

        // Runs the native patch step. Returns false if the patcher reports a failure.
        public static bool MoveDownloadedFiles()
        {
            // Success is judged by the native failure flag, not by this step's return value.
            patcher_SoftwareUpdateProcessPatch();
            if (patcher_GetFailed()) { m_bUpdateFailed = true; return false; }
            return true;
        }

        public static bool FinishPatchProcess(Window owner)
        {
            // The marker is removed whether or not the run failed, before the outcome is decided.
            if (File.Exists("UPDATING.txt"))
            {
                File.Delete("UPDATING.txt");
            }

            // Verification runs only when no earlier step failed; otherwise false is returned
            // without checking the files.
            if (!m_bUpdateFailed)
            {
                // Files that fail verification fail the update.
                if (!patcher_VerifyLocalSoftwareFiles()) { m_bUpdateFailed = true; return false; }
                return true;
            }

            return false;
        }

        public static bool IsLauncherUpdateAvailable()
        {
            return patcher_IsLauncherUpdateAvailable();
        }

        public static string GetLauncherUpdateURL()
        {
            return FromNativeUtf8(patcher_GetLauncherUpdateURL());
        }

        public static string GetCurrentVersion()
        {
            System.Text.StringBuilder verCur = new System.Text.StringBuilder(100);
            patcher_GetVerCur(verCur);
            return verCur.ToString();
        }

        public static string GetNewVersion()
        {
            System.Text.StringBuilder verNew = new System.Text.StringBuilder(100);
            patcher_GetVerNew(verNew);
            return verNew.ToString();
        }

        public static string GetMachineID(string installDir)
        {
            System.Text.StringBuilder machineID = new System.Text.StringBuilder(100);
            patcher_GetMachineID(machineID, ToNativeUtf8(installDir));
            return machineID.ToString();
        }

        public static void ResetPatcher()
        {
            // The native state is reset first, then both managed flags, so a later run starts with
            // no sticky failure.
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
            patcher_CheckExperimentation(ToNativeUtf8(baseUrl), ToNativeUtf8(installDir));
        }

        public static string GetExperimentationVerCur()
        {
            return FromNativeUtf8(patcher_GetExperimentationVerCur());
        }

        public static string GetExperimentationConfigCommand()
        {
            return FromNativeUtf8(patcher_GetExperimentationConfigCommand());
        }

        public static string GetExperimentationConfigExe()
        {
            return FromNativeUtf8(patcher_GetExperimentationConfigExe());
        }

        public static int GetExperimentationUpdateInterval()
        {
            // Zero or negative values are raised to 1; for example, 0 and -5 both return 1, while
            // 30 is returned unchanged.
            int interval = patcher_GetExperimentationUpdateInterval();
            if (interval <= 0)
                return 1;
            return interval;
        }
    }
}
