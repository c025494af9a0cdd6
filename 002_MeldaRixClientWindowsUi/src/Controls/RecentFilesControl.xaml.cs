/*
 * Code-behind for a recent-files list whose view model is held as the DataContext. Init stores it,
 * Loaded starts a fire-and-forget load once a signed-in user exists, Unloaded clears the
 * selection, and a double-click opens the chosen dashboard item.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Controls
{
    /// <summary>
    /// Interaction logic for RecentFilesControl.xaml
    /// </summary>
    public partial class RecentFilesControl
    {
        public RecentFilesControl()
        {
            InitializeComponent();

            // The handlers are attached once in the constructor, so every load and unload of the
            // same instance runs them again.
            Loaded += RecentFilesControl_Loaded;
            Unloaded += RecenFilesControl_Unloaded;
        }

        public void Init(RecentFilesViewModel viewModel)
        {
            ViewModel = viewModel;
        }

        private void RecentFilesControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Without a view model or a current AppUser nothing is loaded, and the list keeps
            // whatever it last held.
            if (ViewModel?.IdentityService.AppUser != null)
            {
                ViewModel.Load().Forget();
            }
        }

        private void RecenFilesControl_Unloaded(object sender, RoutedEventArgs e)
        {
            if (ViewModel != null)
            {
                // Clearing the selection here means a later reload does not start with an item
                // already selected.
                ViewModel.SelectedItem = null;
            }

        }

        public RecentFilesViewModel ViewModel
        {
            // The "as" cast makes this null when the DataContext is missing or of another type,
            // which is why the Loaded and Unloaded handlers check for null.
            get { return DataContext as RecentFilesViewModel; }
            set { DataContext = value; }
        }

        private async void RecentItems_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            var selectedItem = (DashboardItemViewModel) ((ListBox) sender).SelectedItem;
            if (selectedItem != null)
            {
                await selectedItem.Open();
            }
        }
    }
}
