/*
 * Declares getting an SfWindowsItemViewModel instance for a file system item.
 */
using MeldaRix.Client.Windows.Models.App;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public interface ISfWindowsItemViewModelFactory
    {
        SfWindowsItemViewModel GetInstance(IFileSystemItemBase item);
    }
}
