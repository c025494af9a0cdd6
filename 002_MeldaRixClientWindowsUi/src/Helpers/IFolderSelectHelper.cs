/*
 * Try-pattern folder selection, whose out path counts only when it returns true.
 */
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Helpers
{

    public interface IFolderSelectHelper
    {
        bool TrySelectFolder(out string selectedFolder);
    }
}
