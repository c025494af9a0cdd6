// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Explorer), which is not in this repo.
using System;

namespace MeldaRix.Client.Windows.Cbfs.Explorer
{
    /// <summary>Tells Explorer that items of the drive changed.</summary>
    public interface IFileSystemNotifier
    {
        void NotifyFileContentChange(MeldaRix.Client.Windows.Models.Types.InternalPath path);

        void NotifyFolderContentChange(MeldaRix.Client.Windows.Models.Types.InternalPath path);
    }

    /// <summary>Tells Explorer to refresh its views.</summary>
    public interface IExplorerNotifier
    {
        /// <summary>Tells Explorer that file associations (context menu entries, handlers) changed.</summary>
        void NotifyAssociationChange();
    }
}
