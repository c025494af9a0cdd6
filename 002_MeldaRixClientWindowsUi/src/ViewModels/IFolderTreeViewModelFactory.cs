/*
 * Declares getting a folder tree view model for a folder with a nullable initial selection, and
 * resetting the view model map.
 */
using MeldaRix.Client.Windows.Models.App;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public interface IFolderTreeViewModelFactory
    {
        /// <summary>
        /// IsGpoManaged defaults to false.
        /// </summary>
        FolderTreeViewModel GetViewModel(FileSystemFolder folder, bool? initialSelectedState, bool IsGpoManaged = false);
        void ResetViewModelMap();
    }
}
