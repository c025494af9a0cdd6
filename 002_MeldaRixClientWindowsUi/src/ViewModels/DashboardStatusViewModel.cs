/*
 * Derives a single dashboard state and status message from the sync status and recent files view
 * models. Load calls Init and subscribes to PropertyChanged on both sources, while Reset sets the
 * state to None and detaches both handlers. Each relevant property change re-runs Init. Init
 * decides in priority order: updating recents first, then paused, then syncing, and otherwise up
 * to date. State and StatusMessage raise PropertyChanged only when their values change.
 */
namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    using System;
    using System.ComponentModel;
    using System.Globalization;
    using System.Linq;
    using MeldaRix.Client.Core.Services;
    using MeldaRix.Client.Services;
    using MeldaRix.Client.Windows.Ui.Resources;
    using MeldaRix.Client.ViewModels;
    using GalaSoft.MvvmLight.Messaging;

    public class DashboardStatusViewModel : SFViewModelBase
    {
        private readonly SyncStatusViewModel syncStatusViewModel;
        private readonly RecentFilesViewModel recentFilesViewModel;
        private string statusMessage;
        private DashboardState state;

        public DashboardStatusViewModel(IAppService appService, IMessenger messenger,
            IUIDispatcherService dispatcherService, IIdentityService identityService, SyncStatusViewModel syncStatusViewModel, RecentFilesViewModel recentFilesViewModel) :
            base(appService, messenger, dispatcherService, identityService)
        {
            this.syncStatusViewModel = syncStatusViewModel;
            this.recentFilesViewModel = recentFilesViewModel;
        }

        public string StatusMessage
        {
            get
            {
                return this.statusMessage;
            }
            private set
            {
                if (this.statusMessage != value)
                {
                    this.statusMessage = value;
                    this.OnPropertyChanged(nameof(this.StatusMessage));
                }
            }
        }

        public DashboardState State
        {
            get
            {
                return this.state;
            }
            private set
            {
                if (!this.state.Equals(value))
                {
                    this.state = value;
                    this.OnPropertyChanged(nameof(this.State));
                }
            }
        }

        public void Load()
        {
            Init();

            // Removing before adding keeps a single subscription per source even when Load is
            // called more than once.
            this.syncStatusViewModel.PropertyChanged -= this.SyncStatusViewModel_PropertyChanged;
            this.syncStatusViewModel.PropertyChanged += this.SyncStatusViewModel_PropertyChanged;

            this.recentFilesViewModel.PropertyChanged -= this.RecentFilesViewModel_PropertyChanged;
            this.recentFilesViewModel.PropertyChanged += this.RecentFilesViewModel_PropertyChanged;
        }

        private void RecentFilesViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // From recent files only IsBusy matters; other property changes are ignored.
            if (e.PropertyName == nameof(recentFilesViewModel.IsBusy))
            {
                this.Init();
            }
        }

        public override void Reset()
        {
            // Reset leaves StatusMessage untouched, so the last message remains until the next
            // Init.
            this.State = DashboardState.None;

            this.recentFilesViewModel.PropertyChanged -= this.RecentFilesViewModel_PropertyChanged;
            this.syncStatusViewModel.PropertyChanged -= this.SyncStatusViewModel_PropertyChanged;
        }

        private void SyncStatusViewModel_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only the item counts and the syncing and paused flags trigger recalculation, so
            // progress text refreshes as ItemsCompleted changes during a sync.
            var propNames = new[] { nameof(SyncStatusViewModel.TotalItems), nameof(SyncStatusViewModel.ItemsCompleted), nameof(SyncStatusViewModel.IsSyncing), nameof(SyncStatusViewModel.IsPaused) };
            if (propNames.Contains(e.PropertyName))
            {
                this.Init();
            }
        }

        private void Init()
        {
            // The flags are read inside the callback given to the dispatcher service, so they
            // reflect the values when the callback runs, not when Init was called.
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                var isSyncing = this.syncStatusViewModel.IsSyncing;
                var isPaused = this.syncStatusViewModel.IsPaused;

                // Busy recent files outrank everything, so being paused and busy together shows
                // UpdatingRecents. Paused outranks syncing.
                if(recentFilesViewModel.IsBusy)
                {
                    this.GoToUpdatingRecentsState();
                }
                else if (isPaused)
                {
                    this.GoToSyncPausedState();
                }
                else if (isSyncing)
                {
                    this.GoToSyncingState();
                }
                else
                {
                    this.GoToFileUptoDateState();
                }
            });
        }

        private void GoToSyncingState()
        {
            this.State = DashboardState.Syncing;
            // The counts are passed completed first, then total; for example, 3 done out of 10
            // passes 3 and 10. Both are converted to int with the invariant culture.
            this.StatusMessage = string.Format(AppResources.Message_SyncStatus, Convert.ToInt32(this.syncStatusViewModel.ItemsCompleted, CultureInfo.InvariantCulture),
                Convert.ToInt32(this.syncStatusViewModel.TotalItems, CultureInfo.InvariantCulture));
        }

        private void GoToFileUptoDateState()
        {
            this.State = DashboardState.UpToDate;
            this.StatusMessage = AppResources.Message_SyncCompleted;
        }

        private void GoToSyncPausedState()
        {
            this.State = DashboardState.SyncPaused;
            this.StatusMessage = AppResources.Message_SyncPaused;
        }

        private void GoToUpdatingRecentsState()
        {
            this.State = DashboardState.UpdatingRecents;
            this.StatusMessage = AppResources.Message_UpdatingRecentFiles;
        }
    }
}
