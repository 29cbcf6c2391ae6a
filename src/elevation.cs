using System;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace TimingClicker
{
    internal static class Elevation
    {
        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool OpenProcessToken(IntPtr process, uint access, out IntPtr token);

        [DllImport("advapi32.dll", SetLastError = true)]
        private static extern bool GetTokenInformation(IntPtr token, int infoClass, out int value, int length, out int returned);

        [DllImport("kernel32.dll")]
        private static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Returns false if the token cannot be opened or queried.
        /// </summary>
        public static bool IsElevated()
        {
            IntPtr token;
            // TOKEN_QUERY is 0x8 and TokenElevationType is class 18; type 2 means a fully elevated token.
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, 0x0008, out token)) return false;
            try
            {
                int elevated, returned;
                // Only type 2 counts, so default and limited tokens return false.
                return GetTokenInformation(token, 18, out elevated, 4, out returned) && elevated == 2;
            }
            finally { CloseHandle(token); }
        }
    }
}
