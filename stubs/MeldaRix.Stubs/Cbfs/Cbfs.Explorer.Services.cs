// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Explorer): change notices to Explorer.
using System;
using System.Runtime.InteropServices;

namespace MeldaRix.Client.Windows.Cbfs.Explorer
{
    /// <summary>Tells the Windows shell that file associations changed, so Explorer reloads its handlers.</summary>
    public class ExplorerNotifier : IExplorerNotifier
    {
        private const int SHCNE_ASSOCCHANGED = 0x08000000;
        private const uint SHCNF_IDLIST = 0x0000;

        public void NotifyAssociationChange()
        {
            SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);
        }

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
    }
}
