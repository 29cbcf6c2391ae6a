/*
 * Reports whether the current process runs with an elevated token by opening its own process token
 * for query and reading the token's elevation flag through the Win32 token API. A failure to open
 * or read the token is reported as not elevated, and an opened handle is closed before returning.
 */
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

        public static bool IsElevated()
        {
            IntPtr token;
            // TOKEN_QUERY is 0x8 and TokenElevation is class 20; a non-zero value means an elevated token.
            if (!OpenProcessToken(Process.GetCurrentProcess().Handle, 0x0008, out token)) return false;
            try
            {
                int elevated, returned;
                // GetTokenInformation fills the 4-byte int directly, and a failed call makes the
                // result false whatever that int holds.
                return GetTokenInformation(token, 20, out elevated, 4, out returned) && elevated != 0;
            }
            finally { CloseHandle(token); }
        }
    }
}
