using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public interface IRecentFileViewModelFactory
    {
        /// <summary>
        /// Builds one view model for each item.
        /// </summary>
        RecentFileViewModel GetViewModel(Item item);
    }
}
