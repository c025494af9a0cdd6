/*
 * Hosts the window where the user picks which folders to sync, wiring the folder tree, disk usage
 * and sync-selection summary controls to the three view models passed in. Loading starts the
 * temporary sync-state load and the tree load, then subscribes to the view model's saved event,
 * which records an analytics event and closes the window. Closing, by any path, resets all
 * view-model state. The reset button clears the same state and then reloads it with the window
 * still open.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class FolderTreeWindow : BaseWindow
    {
        /// <summary>
        /// Injected and kept for the window's lifetime; OnLoaded hands each one to its control, and
        /// OnClosing resets them.
        /// </summary>
        private readonly FolderTreeViewModel treeViewModel;

        private readonly DiskUsageViewModel diskUsageViewModel;

        private readonly SyncSelectionViewModel syncSelectionViewModel;

        public FolderTreeWindow(FolderTreeViewModel treeViewModel, DiskUsageViewModel diskUsageViewModel, SyncSelectionViewModel syncSelectionViewModel)
        {
            this.InitializeComponent();
            this.treeViewModel = treeViewModel;
            this.diskUsageViewModel = diskUsageViewModel;
			this.syncSelectionViewModel = syncSelectionViewModel;

            // The saved-event subscription is made in OnLoaded and removed in OnUnloaded, so it
            // exists only while the window is in the visual tree.
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;

            this.NetworkUnavailableOverlay.MessageText = string.Format(AppResources.Message_ConnectionUnavailableNoAction, AppResources.Action_ManageSync);
        }

        private void OnUnloaded(object sender, RoutedEventArgs e)
        {
            // Detaches the handler so the view model's event stops calling Close on this window
            // once it is unloaded.
            syncSelectionViewModel.SyncSelectionSavedEvent -= SyncSelectionSaved;
        }

        protected override AnalyticsPage Page => AnalyticsPage.SelectiveSync;

        protected override Grid BaseLayoutRoot => this.LayoutRoot;

        protected override void OnClosing(CancelEventArgs e)
        {
            base.OnClosing(e);
            // Runs after the base closing logic and clears tree and selection state, so the
            // injected view models carry nothing from this session once the window closes.
            this.treeViewModel.Reset();
			syncSelectionViewModel.ResetTempState();
            syncSelectionViewModel.Reset();
            treeViewModel.ResetViewModelFactory();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
			// Both loads start without being awaited, so the handler returns at once and the two
			// loads run alongside each other.
			syncSelectionViewModel.LoadTempStateAsync().Forget();
            this.FolderTreeControl.InitAsync(treeViewModel).Forget();
            this.DiskUsageControl.Init(diskUsageViewModel);
            this.SyncSelectionSummaryControl.Init(syncSelectionViewModel);

            // The action buttons and the offline overlay bind directly to the sync-selection view
            // model.
            this.ActionPanel.DataContext = this.syncSelectionViewModel;
            this.NetworkUnavailableOverlay.DataContext = this.syncSelectionViewModel;

            // Safe because it's only subscribed once in this method.
            this.syncSelectionViewModel.SyncSelectionSavedEvent -= SyncSelectionSaved;
            this.syncSelectionViewModel.SyncSelectionSavedEvent += SyncSelectionSaved;
        }

        /// <summary>
        /// Raised when the selection is saved; closing here also runs OnClosing, which resets the
        /// view models.
        /// </summary>
        private void SyncSelectionSaved(object sender, System.EventArgs e)
        {
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.OfflineSyncSetting());  
            this.Close();
        }
        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        /// <summary>
        /// Clears the temporary state and the tree, then awaits the two loads one after the other,
        /// so the temporary sync state is back in place before the tree reloads.
        /// </summary>
        private async void ResetButton_Click(object sender, RoutedEventArgs e)
        {
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.OfflineSyncReset);
            syncSelectionViewModel.ResetTempState();
            treeViewModel.Reset();
            treeViewModel.ResetViewModelFactory();
            await syncSelectionViewModel.LoadTempStateAsync();
            await treeViewModel.LoadAsync();
        }
    }
}
