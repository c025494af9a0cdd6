using System.Runtime.InteropServices;
using System.Text;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// P/Invoke declarations used to bring an existing app window forward, for example from a
    /// second launched instance.
    /// </summary>
    public static class NativeWindowMethods
    {
        /// <summary>
        /// Posting to this handle sends the message to every top-level window, so receivers must
        /// filter on the message id.
        /// </summary>
        public const int HWND_BROADCAST = 0xFFFF;

        /// <summary>
        /// Restore a session window message
        /// </summary>
        public static readonly int RestoreWindowMessage = RegisterWindowMessage("SFWindows.RestoreWin");

        [DllImport("user32.dll", CharSet = CharSet.Auto, SetLastError = true)]
        internal static extern int RegisterWindowMessage(string lpString);

        /// <summary>
        /// Send message without waiting for response
        /// </summary>
        /// <param name="hwnd">Handle to window to post message to</param>
        /// <param name="msg">Message id</param>
        /// <param name="wParam">First parameter of message</param>
        /// <param name="lParam">Second parameter of message</param>
        [DllImport("user32.dll")]
        internal static extern bool PostMessage(nint hwnd, int msg, nint wParam, nint lParam);

        [DllImport("user32.dll")]
        public static extern bool SetForegroundWindow(nint WindowHandle);

        /// <summary>
        /// This function retrieves the short path form of a specified input path.
        /// </summary>
        /// <param name="pathName">The path to be converted.</param>
        /// <param name="shortName">The address of a buffer to receive the short (8.3 form)
        ///     version of the path specified by lpszLongPath.</param>
        /// <param name="cbShortName">The size of the lpszShortPath buffer, in TCHARs.</param>
        /// <returns>If the function succeeds, the return value is <b>the length,
        ///     in chars, of the string received by buffer lpszShortPath,</b>
        ///     not including the terminating null character.</returns>
        [DllImport("kernel32", EntryPoint = "GetShortPathNameW", CharSet = CharSet.Unicode, SetLastError = true)]
        internal static extern int GetShortPathName(string pathName, StringBuilder shortName, int cbShortName);
    }
}
