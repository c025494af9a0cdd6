/*
 * Reads the cursor's screen position through the Win32 GetCursorPos call and converts it into
 * coordinates relative to a given WPF visual.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Media;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class MouseUtilities
    {
        /// <summary>
        /// Sequential layout of two 32-bit integers matches the native POINT that the call writes
        /// into.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct Win32Point
        {
            public Int32 X;
            public Int32 Y;
        };

        [DllImport("user32.dll")]
        private static extern bool GetCursorPos(ref Win32Point pt);

        public static Point GetMousePosition(Visual relativeTo)
        {
            Win32Point w32Mouse = new Win32Point();
            GetCursorPos(ref w32Mouse);
            return relativeTo.PointFromScreen(new Point(w32Mouse.X, w32Mouse.Y));
        }
    }
}
