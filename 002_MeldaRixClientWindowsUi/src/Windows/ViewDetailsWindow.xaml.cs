using System;
using System.CodeDom.Compiler;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Local;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for ViewDetailsWindow.xaml.
    /// </summary>
    public partial class ViewDetailsWindow : BaseWindow
    {
        #region Private Members

        /// <summary>
        /// Limit is in UTF-8 bytes, not characters, so a note of 2,000 characters that each take
        /// two bytes already reaches it.
        /// </summary>
        private const int NoteBytesLimit = 4000;

        private CancellationTokenSource cancellationTokenSource;

        #endregion Private Members

        protected override AnalyticsPage Page => AnalyticsPage.Details;

        protected override Grid BaseLayoutRoot => this.LayoutRoot;

        public ViewDetailsWindow()
        {
            InitializeComponent();
            // One token source per window; it is cancelled on close so a load still running for
            // this window stops.
            cancellationTokenSource = new CancellationTokenSource();
            this.Name = "ViewDetailsWindow";
            Closed += ViewDetailsWindow_Closed;
        }

        /// <summary>
        /// Handles when the <see cref="ViewDetailsWindow" /> is closed.
        /// Unregisters the <see cref="SfWindowsItemViewModel" /> from the messenger and sets the <see cref="SfWindowsItemViewModel.IsVisible" /> flag to false.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ViewDetailsWindow_Closed(object sender, EventArgs e)
        {
            // Unregister before clearing state so no message reaches a view model whose window is
            // gone.
            Ioc.Messenger.Unregister(this.ViewModel);
            this.cancellationTokenSource.Cancel();
            // Set to null after cancelling, so Load after close would throw on the token access.
            this.cancellationTokenSource = null;
            this.ViewModel.IsVisible = false;
        }

        /// <summary>
        /// Loads the view for the provided <see cref="SfWindowsItemViewModel" />.
        /// </summary>
        /// <param name="viewModel">The <see cref="SfWindowsItemViewModel" /> object corresponding to the item we want to view.</param>
        public async Task Load(SfWindowsItemViewModel viewModel)
        {
            // A reused window may still show the versions overlay from the previous item; hide it
            // before switching.
            this.VersionOverlayControl.Visibility = Visibility.Hidden;
            this.ViewModel = viewModel;
            // Remove then add keeps exactly one subscription when Load runs again on the same
            // window for the same view model.
            this.VersionOverlayControl.ItemDeleted -= this.VersionOverlayControl_ItemDeleted;
            this.VersionOverlayControl.ItemDeleted += this.VersionOverlayControl_ItemDeleted;
            this.ViewModel.CloseWindow -= this.CloseWindow;
            this.ViewModel.CloseWindow += this.CloseWindow;
            // IsVisible is set only after loading completes; if the load throws or is cancelled it
            // stays unchanged.
            await this.ViewModel.LoadAsync(this.cancellationTokenSource.Token);
            this.ViewModel.IsVisible = true;
        }

        public SfWindowsItemViewModel ViewModel
        {
            // DataContext doubles as the view model store, so XAML bindings to Description follow
            // whatever is assigned here.
            get { return this.DataContext as SfWindowsItemViewModel; }
            set { this.DataContext = value; }
        }

        /// <summary>
        /// Click handler for the viewVersionButton.
        /// Displays the versions for the item that's loaded in this window.
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">e</param>
        private void ViewVersionsButton_Click(object sender, RoutedEventArgs e)
        {
            if (this.VersionOverlayControl != null && this.ViewModel != null)
            {
                var viewModel = new VersionsViewModel(
                    this.ViewModel.Item,
                    Ioc.ServiceLocator.GetInstance<IAppService>(),
                    Ioc.ServiceLocator.GetInstance<IPermissionService>(),
                    Ioc.ServiceLocator.GetInstance<MeldaRix.Client.Services.Capabilities.ICapabilityService>(),
                    Ioc.Messenger,
                    Ioc.DispatcherService,
                    Ioc.ServiceLocator.GetInstance<IIdentityService>(),
                    Ioc.ServiceLocator.GetInstance<ISettingsProvider>(),
                    Ioc.ServiceLocator.GetInstance<IOakwoodResourceService>(),
                    Ioc.ServiceLocator.GetInstance<ILocalItemService>());

                // Fire-and-forget: the overlay is shown at once while its versions load in the
                // background.
                this.VersionOverlayControl.LoadAsync(viewModel).Forget(null);
                this.VersionOverlayControl.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Click handler for the save button.
        /// Updates the file description with the text currently in the description box.
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">e</param>
        private void SaveButton_Click(object sender, RoutedEventArgs e)
        {
            this.ViewModel.EditDescriptionCommand.Execute();
            this.ReadonlyDescriptionBorder.Visibility = Visibility.Visible;
            this.ButtonStackPanel.Visibility = Visibility.Hidden;
            this.DescriptionTextBox.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Click handler for the cancel button.
        /// Resets the textbox to its original state.
        /// </summary>
        /// <param name="sender">sender.</param>
        /// <param name="e">e</param>
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Restores the stored description from the item; the cast throws if Item is not a
            // FileSystemFile, and a null item gives a null description.
            this.ViewModel.Description = ((Models.App.FileSystemFile)this.ViewModel.Item)?.Description;
            this.ButtonStackPanel.Visibility = Visibility.Hidden;
            this.ReadonlyDescriptionBorder.Visibility = Visibility.Visible;
            this.DescriptionTextBox.Visibility = Visibility.Hidden;
        }

        /// <summary>
        /// Changed handler for the description textbox.
        /// Shows an error message if the text exceeds 4,000 bytes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DescriptionTextBox_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Runs on every keystroke, since the binding updates on PropertyChanged; over 4,000
            // bytes the save button is disabled so an oversized note cannot be saved from here.
            if (Encoding.UTF8.GetByteCount(this.DescriptionTextBox.Text) > NoteBytesLimit)
            {
                ErrorBox.Visibility = Visibility.Visible;
                this.SaveButton.IsEnabled = false;
            }
            else
            {
                ErrorBox.Visibility = Visibility.Hidden;
                this.SaveButton.IsEnabled = true;
            }
        }

        /// <summary>
        /// Handles when the versions view reports that an item has been deleted.
        /// Closes the window.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void VersionOverlayControl_ItemDeleted(object sender, EventArgs e)
        {
            this.Close();
        }

        private void CloseWindow(object sender, EventArgs e)
        {
            // The view model may raise CloseWindow off the UI thread, so closing is marshalled to
            // the dispatcher.
            this.DispatcherService.CheckBeginInvokeOnUI(() => this.Close());
        }

        private void NotesDescriptionGrid_OnMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            this.ReadonlyDescriptionBorder.Visibility = Visibility.Hidden;
            this.ButtonStackPanel.Visibility = Visibility.Visible;
            this.DescriptionTextBox.Visibility = Visibility.Visible;
            // Places the caret at the end of the existing text before focusing, so typing appends
            // rather than replaces.
            this.DescriptionTextBox.Select(this.DescriptionTextBox.Text.Length, 0);
            this.DescriptionTextBox.Focus();
        }
    }
}
