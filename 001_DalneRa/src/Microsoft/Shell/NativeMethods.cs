using System;
using System.Runtime.InteropServices;
using System.Security;

namespace Microsoft.Shell
{
    /// <summary>
    /// Window message ids, as MessageHandler receives them.
    /// </summary>
    internal enum WM
    {
    }

    //
    // Summary:
    //     Contains methods invoked to managed code. This class suppresses stack walks for
    //     unmanaged code permission. (System.Security.SuppressUnmanagedCodeSecurityAttribute
    //     is applied to this class.) This class is for methods that can be used anywhere
    //     because a stack walk will be performed.
    [SuppressUnmanagedCodeSecurity]
    internal static class NativeMethods
    {
        // Summary:
        //     Parses a Unicode command line string and returns an array of pointers to the
        //     command line arguments, along with a count of such arguments, in a way that is
        //     similar to the standard C run-time argv and argc values.
        //
        // Parameters:
        //   cmdLine:
        //     A pointer to a null-terminated Unicode string that contains the full command line. If this parameter is an empty string the function returns the path to the current
        //     executable file.
        //
        //   numArgs:
        //     A pointer to an int value that receives the number of array elements returned,
        //     similar to argc.
        //
        // Returns:
        //     If the function succeeds, the return value is the address of an array of pointers
        //     to the individual strings.
        [DllImport("shell32.dll", EntryPoint = "CommandLineToArgvW", CharSet = CharSet.Unicode)]
        private static extern IntPtr _CommandLineToArgvW([MarshalAs(UnmanagedType.LPWStr)] string cmdLine, out int numArgs);

        // Summary:
        //     Frees memory.
        //
        // Parameters:
        //   hMem:
        //     [IN] Handle to a memory object.
        //
        // Returns:
        //     If the function succeeds, the return value is NULL.
        [DllImport("kernel32.dll", EntryPoint = "LocalFree", SetLastError = true)]
        private static extern IntPtr _LocalFree(IntPtr hMem);

        /// <summary>
        /// Splits cmdLine using the Windows shell's argument rules and returns managed copies of
        /// every argument. It throws Win32Exception when the native call returns no array, and
        /// frees the native block on every path.
        /// </summary>
        public static string[] CommandLineToArgvW(string cmdLine)
        {
            // Starts as zero so the finally block always has a defined value to pass, even if the
            // native call throws.
            IntPtr argv = IntPtr.Zero;

            try
            {
                int numArgs = 0;

                argv = _CommandLineToArgvW(cmdLine, out numArgs);
                if (argv == IntPtr.Zero)
                {
                    throw new System.ComponentModel.Win32Exception();
                }

                string[] args = new string[numArgs];

                for (int i = 0; i < numArgs; i++)
                {
                    // The native result is a contiguous array of pointers, so element i starts i
                    // pointer-widths in; in a 64-bit process, i = 2 is at byte 16.
                    IntPtr current = Marshal.ReadIntPtr(argv, i * Marshal.SizeOf(typeof(IntPtr)));
                    // Copy into a managed string now, because every pointer in the block becomes
                    // invalid once the finally block frees it.
                    args[i] = Marshal.PtrToStringUni(current);
                }

                return args;
            }
            finally
            {
                // The return value is ignored.
                _LocalFree(argv);
            }
        }

        //
        // Summary:
        //     Contains information about the window procedure (WndProc) replacement.
        public delegate IntPtr MessageHandler(WM uMsg, IntPtr wParam, IntPtr lParam, out bool handled);
    }
}
