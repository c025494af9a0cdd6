// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Explorer): telling Explorer that items of the drive changed.
using System;
using System.Runtime.InteropServices;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Models.Types;

namespace MeldaRix.Client.Windows.Cbfs.Explorer
{
    /// <summary>
    /// Tells the Windows shell that a file or folder of the drive changed, by its path in the drive
    /// folder, so Explorer redraws it (badge, size, listing). A path outside every mount point
    /// names nothing Explorer shows, and where there is no Windows shell there is no one to tell.
    /// </summary>
    public class FileSystemNotifier : IFileSystemNotifier
    {
        private const int SHCNE_UPDATEDIR = 0x00001000;
        private const int SHCNE_UPDATEITEM = 0x00002000;
        private const uint SHCNF_PATHW = 0x0005;
        private const uint SHCNF_FLUSHNOWAIT = 0x3000;

        private readonly IMountPointService mountPointService;

        public FileSystemNotifier(IMountPointService mountPointService)
        {
            this.mountPointService = mountPointService;
        }

        public void NotifyFileContentChange(InternalPath path) => Notify(path, SHCNE_UPDATEITEM);

        public void NotifyFolderContentChange(InternalPath path) => Notify(path, SHCNE_UPDATEDIR);

        private void Notify(InternalPath path, int eventId)
        {
            if (!mountPointService.TryGetMountPointPath(path, out MountPointPath mountPointPath))
            {
                return;
            }

            IntPtr localPath = Marshal.StringToHGlobalUni(mountPointPath.Value);
            try
            {
                SHChangeNotify(eventId, SHCNF_PATHW | SHCNF_FLUSHNOWAIT, localPath, IntPtr.Zero);
            }
            catch (Exception e) when (e is DllNotFoundException || e is EntryPointNotFoundException)
            {
                // No Windows shell on this machine.
            }
            finally
            {
                Marshal.FreeHGlobal(localPath);
            }
        }

        [DllImport("shell32.dll")]
        private static extern void SHChangeNotify(int wEventId, uint uFlags, IntPtr dwItem1, IntPtr dwItem2);
    }
}
