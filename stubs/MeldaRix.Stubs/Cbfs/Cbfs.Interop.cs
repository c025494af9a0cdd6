// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Interop), which is not in this repo.
using System;
using System.Runtime.InteropServices;

namespace MeldaRix.Client.Windows.Cbfs.Interop
{
    /// <summary>Console control handler functions of kernel32.</summary>
    public static class Kernel32
    {
        public delegate bool HandlerRoutine(CtrlTypes ctrlType);

        public enum CtrlTypes
        {
            CTRL_C_EVENT = 0,
            CTRL_BREAK_EVENT = 1,
            CTRL_CLOSE_EVENT = 2,
            CTRL_LOGOFF_EVENT = 5,
            CTRL_SHUTDOWN_EVENT = 6,
        }

        [DllImport("kernel32", SetLastError = true)]
        public static extern bool SetConsoleCtrlHandler(IntPtr handlerRoutine, bool add);
    }
}
