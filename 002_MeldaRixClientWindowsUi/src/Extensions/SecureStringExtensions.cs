using System;
using System.Runtime.InteropServices;
using System.Security;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class SecureStringExtensions
    {
        /// <summary>
        /// converts a securestring to a regular sting
        /// </summary>
        /// <remarks>
        /// source: https://stackoverflow.com/a/42234024/10826118
        /// </remarks>
        /// <param name="password"></param>
        /// <returns>returns unsecured string or null if password is null or zero length)</returns>
        public static string ConvertToUnSecureString(this SecureString password)
        {
            // Null and empty inputs both return null, never an empty string.
            if (password == null || password.Length == 0)
            {
                return null;
            }

            // Starts at zero so the finally block has a defined pointer if allocation throws.
            var unmanagedString = IntPtr.Zero;
            try
            {
                unmanagedString = Marshal.SecureStringToGlobalAllocUnicode(password);
                return Marshal.PtrToStringUni(unmanagedString);
            }
            finally
            {
                // Wipes the unmanaged copy before freeing it, so the plain text lives only in the
                // returned managed string.
                Marshal.ZeroFreeGlobalAllocUnicode(unmanagedString);
            }
        }
    }
}
