/*
 * Backs the dashboard view with commands and bindable state for the mounted drive, login, pausing
 * and resuming sync, workflows, the offline beta banner, the end-of-life notice, storage
 * enforcement and the sync-migration prompt. The constructor attaches a PropertyChanged handler
 * that re-queries command availability, creates every command, and subscribes to the app's login,
 * logout and mount-start events. Init then attaches the quota, error-count, end-of-life and
 * storage-enforcement handlers and seeds the matching properties, and Reset detaches those four
 * again. Login, logout, mount, error-count and messenger callbacks are marshalled through
 * CheckBeginInvokeOnUI before they touch bound properties. Pause and resume change the transfer
 * queue and then raise UpdateCommands so listeners can refresh.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.Windows.Cbfs.Messages;
using MeldaRix.Client.Windows.Cbfs.Mount;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.Permissions.HardQuota;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Cbfs.SyncMigration.Enum;
using MeldaRix.Client.Windows.Cbfs.Transfer.Services;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.SyncMigration;
using MeldaRix.Client.Windows.Ui.Windows;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.Windows.Models.App;
using User = MeldaRix.Api.Client.Models.User;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class DashboardViewModel : MeldaRix.Client.ViewModels.SFViewModelBase
    {
        /// <summary>
        /// The app object raises the login, logout and mount-start events handled below, and it
        /// performs remount, exit and login.
        /// </summary>
        private readonly ISfWindowsApp currentApp;
        private readonly ISyncTransferQueue syncTransferQueue;
        private readonly IHardQuotaService hardQuotaService;
        private readonly IItemSearcher itemSearcher;
        private readonly IMountPointService mountPointService;
        private readonly IBetaFeaturesService betaFeaturesService;
        private readonly ISettingsProvider settingsProvider;
        private readonly IFeaturePermissionService featurePermissionService;
        private readonly ISyncMigrationService syncMigrationService;
        private readonly ISyncMigrationAnalyticsService syncMigrationAnalyticsService;
        private readonly IEndOfLifeClientService endOfLifeClientService;
        private readonly IAccountStorageEnforcementService accountStorageEnforcementService;
        private readonly ILogger logger;
        private RelayCommand _openFileExplorerCommand;
        private RelayCommand _openSettingsWindowCommand;
        private RelayCommand _openHelpWindowCommand;
        private AsyncRelayCommand _exitAppCommand;
        private RelayCommand _openWebAppCommand;
        private RelayCommand _loginCommand;
        private AsyncRelayCommand _remountCommand;
        private RelayCommand _viewWorkflowsCommand;
        private RelayCommand _pauseSyncCommand;
        private RelayCommand _resumeSyncCommand;
        private AsyncRelayCommand _openPersonalFoldersCommand;
        private RelayCommand _connectionUnavailableCausesCommand;
        private RelayCommand _endOfLifeUpgradeCommand;
        private RelayCommand _transferSyncDataCommand;
        private RelayCommand _contextMenuTransferSyncDataCommand;
        private RelayCommand _dismissTransferSyncPopupCommand;
        /// <summary>
        /// Starts true and is only ever cleared, after a mount failure whose reason is Forced;
        /// nothing in this class sets it back.
        /// </summary>
        private bool _allowDriveRemount = true;
        private bool _isDriveAvailable;
        private bool _isLoggedIn;
        private bool _canOpenWorkflowsDashboard;
        private bool _hasExceededStorageQuota;
        private bool _shouldShowOfflineBetaBanner;
        private ErrorsViewModel _errorsViewModel;
        private RecentFilesViewModel _recentFilesViewModel;
        private bool _enableErrorsTab;
        private bool _showSyncTransferPopup;
        private string _syncTransferAction;
        private bool _isEndOfLife = false;
        /// <summary>
        /// Index of the selected dashboard tab; Init and Reset write this field directly so that
        /// resetting to 0 does not send a tab-toggle analytics event.
        /// </summary>
        private int _dashboardControlSelectedIndex;

        /// <summary>
        /// Raised by OnCommandsChanged after Init and after pausing or resuming, so subscribers can
        /// re-evaluate command states that depend on the transfer queue rather than on a property
        /// of this class.
        /// </summary>
        public event EventHandler UpdateCommands;
        /// <summary>
        /// Each command property raises PropertyChanged only when a different instance is assigned;
        /// all commands are assigned once in the constructor.
        /// </summary>
        public RelayCommand OpenFileExplorerCommand
        {
            get => _openFileExplorerCommand;
            private set
            {
                if (_openFileExplorerCommand != value)
                {
                    _openFileExplorerCommand = value;
                    OnPropertyChanged("OpenFileExplorerCommand");
                }
            }
        }

        public RelayCommand OpenSettingsWindowCommand
        {
            get => _openSettingsWindowCommand;
            private set
            {
                if (_openSettingsWindowCommand != value)
                {
                    _openSettingsWindowCommand = value;
                    OnPropertyChanged("OpenSettingsWindowCommand");
                }
            }
        }

        public RelayCommand OpenHelpWindowCommand
        {
            get => _openHelpWindowCommand;
            private set
            {
                if (_openHelpWindowCommand != value)
                {
                    _openHelpWindowCommand = value;
                    OnPropertyChanged("OpenHelpWindowCommand");
                }
            }
        }

        public AsyncRelayCommand ExitAppCommand
        {
            get => _exitAppCommand;
            private set
            {
                if (_exitAppCommand != value)
                {
                    _exitAppCommand = value;
                    OnPropertyChanged("ExitAppCommand");
                }
            }
        }

        public RelayCommand OpenWebAppCommand
        {
            get => _openWebAppCommand;
            private set
            {
                if (_openWebAppCommand != value)
                {
                    _openWebAppCommand = value;
                    OnPropertyChanged("OpenWebAppCommand");
                }
            }
        }

        public RelayCommand LoginCommand
        {
            get => _loginCommand;
            private set
            {
                if (_loginCommand != value)
                {
                    _loginCommand = value;
                    OnPropertyChanged("LoginCommand");
                }
            }
        }

        public AsyncRelayCommand RemountCommand
        {
            get => _remountCommand;
            private set
            {
                if (_remountCommand != value)
                {
                    _remountCommand = value;
                    OnPropertyChanged("RemountCommand");
                }
            }
        }

        public RelayCommand ViewWorkflowsCommand
        {
            get => _viewWorkflowsCommand;
            private set
            {
                if (_viewWorkflowsCommand != value)
                {
                    _viewWorkflowsCommand = value;
                    OnPropertyChanged("ViewWorkflowsCommand");
                }
            }
        }

        public RelayCommand PauseSyncCommand
        {
            get => _pauseSyncCommand;
            private set
            {
                if (_pauseSyncCommand != value)
                {
                    _pauseSyncCommand = value;
                    OnPropertyChanged("PauseSyncCommand");
                }
            }
        }

        public RelayCommand ResumeSyncCommand
        {
            get => _resumeSyncCommand;
            private set
            {
                if (_resumeSyncCommand != value)
                {
                    _resumeSyncCommand = value;
                    OnPropertyChanged("ResumeSyncCommand");
                }
            }
        }

        public AsyncRelayCommand OpenPersonalFoldersCommand
        {
            get => _openPersonalFoldersCommand;
            private set
            {
                if (_openPersonalFoldersCommand != value)
                {
                    _openPersonalFoldersCommand = value;
                    OnPropertyChanged("OpenPersonalFoldersCommand");
                }
            }
        }

        /// <summary>
        /// Get-only and set in the constructor, so it never raises a change notification.
        /// </summary>
        public RelayCommand OpenBetaFeaturesLearnMoreCommand { get; }

        public RelayCommand ConnectionUnavailableCausesCommand
        {
            get => _connectionUnavailableCausesCommand;
            private set
            {
                if (_connectionUnavailableCausesCommand != value)
                {
                    _connectionUnavailableCausesCommand = value;
                    OnPropertyChanged("ConnectionUnavailableCausesCommand");
                }
            }
        }

        public RelayCommand EndOfLifeUpgradeCommand
        {
            get => _endOfLifeUpgradeCommand;
            private set
            {
                if (_endOfLifeUpgradeCommand != value)
                {
                    _endOfLifeUpgradeCommand = value;
                    OnPropertyChanged("EndOfLifeUpgradeCommand");
                }
            }
        }

        public RelayCommand TransferSyncDataCommand
        {
            get => _transferSyncDataCommand;
            private set
            {
                if (_transferSyncDataCommand != value)
                {
                    _transferSyncDataCommand = value;
                    OnPropertyChanged("TransferSyncDataCommand");
                }
            }
        }

        public RelayCommand ContextMenuTransferSyncDataCommand
        {
            get => _contextMenuTransferSyncDataCommand;
            private set
            {
                if (_contextMenuTransferSyncDataCommand != value)
                {
                    _contextMenuTransferSyncDataCommand = value;
                    OnPropertyChanged("ContextMenuTransferSyncDataCommand");
                }
            }
        }

        public RelayCommand DismissTransferSyncPopupCommand
        {
            get => _dismissTransferSyncPopupCommand;
            private set
            {
                if (_dismissTransferSyncPopupCommand != value)
                {
                    _dismissTransferSyncPopupCommand = value;
                    OnPropertyChanged("DismissTransferSyncPopupCommand");
                }
            }
        }

        /// <summary>
        /// Drives whether the remount option is offered; once a forced mount failure clears it, it
        /// stays false for the life of this instance.
        /// </summary>
        public bool AllowDriveRemount
        {
            get => _allowDriveRemount;
            private set
            {
                if (_allowDriveRemount != value)
                {
                    _allowDriveRemount = value;
                    OnPropertyChanged("AllowDriveRemount");
                }
            }
        }

        /// <summary>
        /// False until a DriveMountedMessage arrives; set back to false by any
        /// DriveMountFailureMessage.
        /// </summary>
        public bool IsDriveAvailable
        {
            get => _isDriveAvailable;
            private set
            {
                if (_isDriveAvailable != value)
                {
                    _isDriveAvailable = value;
                    OnPropertyChanged("IsDriveAvailable");
                }
            }
        }

        /// <summary>
        /// Follows the success flag of LoginFinished and is cleared on logout; it gates the
        /// authenticated commands and the migration popup computed in Init.
        /// </summary>
        public bool IsLoggedIn
        {
            get => _isLoggedIn;
            private set
            {
                if (_isLoggedIn != value)
                {
                    _isLoggedIn = value;
                    OnPropertyChanged("IsLoggedIn");
                }
            }
        }

        /// <summary>
        /// Only cleared here, on logout finished; no code in this class sets it to true.
        /// </summary>
        public bool CanOpenWorkflowsDashboard
        {
            get => _canOpenWorkflowsDashboard;
            private set
            {
                if (_canOpenWorkflowsDashboard != value)
                {
                    _canOpenWorkflowsDashboard = value;
                    OnPropertyChanged("CanOpenWorkflowsDashboard");
                }
            }
        }

        /// <summary>
        /// Seeded in Init from UserIsOverQuota and afterwards updated from QuotaStatusChanged.
        /// </summary>
        public bool HasExceededStorageQuota
        {
            get => _hasExceededStorageQuota;
            private set
            {
                if (_hasExceededStorageQuota != value)
                {
                    _hasExceededStorageQuota = value;
                    OnPropertyChanged("HasExceededStorageQuota");
                }
            }
        }

        /// <summary>
        /// Injected and assigned once; Init calls its Load each time the dashboard is initialised.
        /// </summary>
        public SyncStatusViewModel SyncStatusViewModel { get; }

        /// <summary>
        /// Computed by SetOfflineBetaBannerVisibility, both in Init and after the user dismisses
        /// the banner.
        /// </summary>
        public bool ShouldShowOfflineBetaBanner
        {
            get => _shouldShowOfflineBetaBanner;
            private set
            {
                if (_shouldShowOfflineBetaBanner != value)
                {
                    _shouldShowOfflineBetaBanner = value;
                    OnPropertyChanged("ShouldShowOfflineBetaBanner");
                }
            }
        }

        public ErrorsViewModel ErrorsViewModel
        {
            get => _errorsViewModel;
            private set
            {
                if (_errorsViewModel != value)
                {
                    _errorsViewModel = value;
                    OnPropertyChanged("ErrorsViewModel");
                }
            }
        }

        public RecentFilesViewModel RecentFilesViewModel
        {
            get => _recentFilesViewModel;
            private set
            {
                if (_recentFilesViewModel != value)
                {
                    _recentFilesViewModel = value;
                    OnPropertyChanged("RecentFilesViewModel");
                }
            }
        }

        /// <summary>
        /// True whenever the error view model reports a count above zero, both at Init and on each
        /// ErrorCountChanged.
        /// </summary>
        public bool EnableErrorsTab
        {
            get => _enableErrorsTab;
            private set
            {
                if(_enableErrorsTab != value)
                {
                    _enableErrorsTab = value;
                    OnPropertyChanged("EnableErrorsTab");                    
                }                
            }
        }

        /// <summary>
        /// Computed once in Init; only the dismiss command clears it afterwards.
        /// </summary>
        public bool ShowSyncTransferPopup
        {
            get => _showSyncTransferPopup;
            private set
            {
                if (_showSyncTransferPopup != value)
                {
                    _showSyncTransferPopup = value;
                    OnPropertyChanged("ShowSyncTransferPopup");
                }
            }
        }

        /// <summary>
        /// Button text picked in Init from the current migration state, either the resume or the
        /// start variant.
        /// </summary>
        public string SyncTransferAction
        {
            get => _syncTransferAction;
            private set
            {
                if (_syncTransferAction != value)
                {
                    _syncTransferAction = value;
                    OnPropertyChanged("SyncTransferAction");
                }
            }
        }

        public bool IsEndOfLife
        {
            get => _isEndOfLife;
            private set
            {
                if (_isEndOfLife != value)
                {
                    _isEndOfLife = value;
                    OnPropertyChanged("IsEndOfLife");
                }
            }
        }
        /// <summary>
        /// Reads straight through to the service and has no backing field, so its change
        /// notification must be raised by hand from the service's StatusChanged event.
        /// </summary>
        public bool IsAccountStorageEnforcement => accountStorageEnforcementService.IsAccountStorageEnforcement;

        /// <summary>
        /// Public setter so the view can bind the selected tab; each real change sends one
        /// tab-toggle analytics event, while assigning the current value again sends nothing. For
        /// example, moving from 0 to 2 sends the Errors toggle.
        /// </summary>
        public int DashboardControlSelectedIndex
        {
            get => _dashboardControlSelectedIndex;
            set
            {
                if (_dashboardControlSelectedIndex != value)
                {
                    _dashboardControlSelectedIndex = value;
                    SentPendoEventForDashboardTab(_dashboardControlSelectedIndex);
                }
            }
        }

        /// <summary>
        /// Wires change handling and commands first, then subscribes to the app's events and stores
        /// the services; the app-event subscriptions are not touched by Init or Reset, so they stay
        /// attached from construction on.
        /// </summary>
        public DashboardViewModel(IAppService appService, ISfWindowsApp currentApp, IMessenger messenger, IUIDispatcherService dispatcherService, SyncStatusViewModel syncStatusViewModel,
                                  ISyncTransferQueue syncTransferQueue, IHardQuotaService hardQuotaService, IItemSearcher itemSearcher, IMountPointService mountPointService, IBetaFeaturesService betaFeaturesService,
                                  ISettingsProvider settingsProvider, IIdentityService identityService, RecentFilesViewModel recentsViewModel, ErrorsViewModel errorsViewModel, IFeaturePermissionService featurePermissionService,
                                  ISyncMigrationService syncMigrationService, ISyncMigrationAnalyticsService syncMigrationAnalyticsService, IEndOfLifeClientService endOfLifeClientService, ILogger logger, IAccountStorageEnforcementService accountStorageEnforcementService) : base(appService, messenger, dispatcherService, identityService)
        {
            // Attached before any command exists, which is why the cases below use
            // null-conditional calls.
            PropertyChanged += (s, args) =>
            {
                switch (args.PropertyName)
                {
                    // Workflows availability depends on the connection service reached through
                    // AppService and on the AppUser from IdentityService, so replacing either must
                    // re-query it.
                    case "AppService":
                    case "IdentityService":
                        ViewWorkflowsCommand?.RaiseCanExecuteChanged();
                        break;
                    // Pause, resume, open-explorer and open-settings all require a logged-in user,
                    // so a change in IsLoggedIn must refresh them. The null checks cover events
                    // raised before the commands below are assigned.
                    case "IsLoggedIn":
                        PauseSyncCommand?.RaiseCanExecuteChanged();
                        ResumeSyncCommand?.RaiseCanExecuteChanged();
                        OpenFileExplorerCommand?.RaiseCanExecuteChanged();
                        OpenSettingsWindowCommand?.RaiseCanExecuteChanged();
                        break;
                }
            };
            // Explorer and settings need a logged-in user, the web app needs a connection, and
            // workflows, pause and resume have their own predicates; the remaining commands can
            // always execute.
            OpenFileExplorerCommand = new RelayCommand(ExecuteOpenFileExplorerCommand, CanExecuteAuthenticatedCommands);
            OpenSettingsWindowCommand = new RelayCommand(ExecuteOpenSettingsWindowCommand, CanExecuteAuthenticatedCommands);
            OpenHelpWindowCommand = new RelayCommand(ExecuteOpenHelpWindowCommand);
            ExitAppCommand = new AsyncRelayCommand(ExecuteExitAppCommand);
            OpenWebAppCommand = new RelayCommand(ExecuteOpenWebAppCommand, CanExecuteNetworkDependentCommands);
            LoginCommand = new RelayCommand(ExecuteLoginCommand);
            // Remount, exit and personal folders are async because the work they start is awaited.
            RemountCommand = new AsyncRelayCommand(ExecuteRemountCommand);
            ViewWorkflowsCommand = new RelayCommand(ExecuteViewWorkflowsCommand, CanExecuteViewWorkflowsCommand);
            PauseSyncCommand = new RelayCommand(ExecutePauseSyncCommand, CanExecutePauseSyncCommand);
            ResumeSyncCommand = new RelayCommand(ExecuteResumeSyncCommand, CanExecuteResumeSyncCommand);
            OpenPersonalFoldersCommand = new AsyncRelayCommand(ExecuteOpenPersonalFoldersCommand);
            OpenBetaFeaturesLearnMoreCommand = new RelayCommand(ExecuteOpenBetaFeaturesLearnMoreCommand);
            ConnectionUnavailableCausesCommand = new RelayCommand(ExecuteConnectionUnavailableCausesCommand);
            EndOfLifeUpgradeCommand = new RelayCommand(ExecuteEndOfLifeUpgradeCommand);
            TransferSyncDataCommand = new RelayCommand(ExecuteTransferSyncDataCommand);
            ContextMenuTransferSyncDataCommand = new RelayCommand(ExecuteContextMenuTransferSyncDataCommand);
            DismissTransferSyncPopupCommand = new RelayCommand(ExecuteDismissTransferSyncPopupCommand);
            
            // Login result, logout completion and the start of a mount all reach this view model
            // through these three events.
            this.currentApp = currentApp;
            this.currentApp.LoginFinished += CurrentApp_LoginFinished;
            this.currentApp.LogoutFinished += CurrentAppOnLogoutFinished;
            this.currentApp.DriveMountStarted += CurrentApp_DriveMountStarted;
            SyncStatusViewModel = syncStatusViewModel;
            this.syncTransferQueue = syncTransferQueue;
            this.hardQuotaService = hardQuotaService;
            this.itemSearcher = itemSearcher;
            this.mountPointService = mountPointService;
            this.betaFeaturesService = betaFeaturesService;
            this.settingsProvider = settingsProvider;
            ErrorsViewModel = errorsViewModel;
            RecentFilesViewModel = recentsViewModel;
            this.featurePermissionService = featurePermissionService;
            this.syncMigrationService = syncMigrationService;
            this.syncMigrationAnalyticsService = syncMigrationAnalyticsService;
            this.endOfLifeClientService = endOfLifeClientService;
            this.logger = logger;
            IsLoaded = true;
            this.accountStorageEnforcementService = accountStorageEnforcementService;

        }
        
        public void Init()
        {
            SyncStatusViewModel.Load();
            // Removing each handler before adding it keeps it from being attached twice when Init
            // runs more than once; removing a handler that is not attached does nothing.
            this.hardQuotaService.QuotaStatusChanged -= this.HardQuotaService_QuotaStatusChanged;
            this.hardQuotaService.QuotaStatusChanged += this.HardQuotaService_QuotaStatusChanged;
            ErrorsViewModel.ErrorCountChanged -= ErrorsCollectionChanged;
            ErrorsViewModel.ErrorCountChanged += ErrorsCollectionChanged;
            this.endOfLifeClientService.StatusChanged -= EndOfLifeClientService_StatusChanged;
            this.endOfLifeClientService.StatusChanged += EndOfLifeClientService_StatusChanged;
            this.accountStorageEnforcementService.StatusChanged -= AccountStorageEnforcementService_StatusChanged;
            this.accountStorageEnforcementService.StatusChanged += AccountStorageEnforcementService_StatusChanged;

            // Raised before the properties below are seeded, so listeners re-query command states
            // as soon as the dashboard is initialised.
            OnCommandsChanged();
            // Seeds the quota flag because QuotaStatusChanged only reports later changes.
            this.HasExceededStorageQuota = hardQuotaService.UserIsOverQuota;
            this.IsEndOfLife = this.endOfLifeClientService.IsClientEndOfLife;
            this.SetOfflineBetaBannerVisibility();
            // Written to the field to skip the setter's analytics event.
            this._dashboardControlSelectedIndex = 0;
            this.EnableErrorsTab = ErrorsViewModel.Count > 0;
            
            // The prompt is offered only to a logged-in user and only when the migration service
            // allows it; IsLoggedIn here reflects the last LoginFinished or logout.
            ShowSyncTransferPopup = IsLoggedIn && this.syncMigrationService.CanPromptUserToMigrate();
            var state = this.syncMigrationService.GetSyncMigrationState();
            // Example: when the state is PreMigrationAnalysisDone the label is the resume text;
            // any other state, including a fresh one, gives the start text.
            SyncTransferAction = state == SyncMigrationState.PreMigrationAnalysisDone ? AppResources.Action_ResumeTransferSyncData : AppResources.Action_TransferSyncData;
        }

        /// <summary>
        /// Undoes the per-session part of Init: clears visibility and in-use, resets the tab index
        /// without analytics, and detaches the four service handlers. Messenger registrations and
        /// app-event subscriptions remain.
        /// </summary>
        public override void Reset()
        {
            IsVisible = null;
            IsInUse = false;
            this._dashboardControlSelectedIndex = 0;
            this.hardQuotaService.QuotaStatusChanged -= this.HardQuotaService_QuotaStatusChanged;
            ErrorsViewModel.ErrorCountChanged -= ErrorsCollectionChanged;
            this.endOfLifeClientService.StatusChanged -= EndOfLifeClientService_StatusChanged;
            this.accountStorageEnforcementService.StatusChanged -= AccountStorageEnforcementService_StatusChanged;
        }

        /// <summary>
        /// All three conditions must hold: the banner was not dismissed locally, an admin enabled
        /// beta features, and the user has not turned them on. Because &amp;&amp; short-circuits, a
        /// dismissed banner means the beta service is not queried at all.
        /// </summary>
        private void SetOfflineBetaBannerVisibility()
        {
            ShouldShowOfflineBetaBanner = !this.settingsProvider.OfflineBetaBannerDismissed &&
                betaFeaturesService.IsBetaFeaturesEnabledByAdmin() &&
                !betaFeaturesService.IsBetaFeaturesEnabledByUser();
        }

        /// <summary>
        /// Each registration uses this instance as recipient, so the three handlers below run on
        /// its messenger.
        /// </summary>
        protected override void RegisterMessages()
        {
            MessengerInstance.Register<LogoutMessage>(this, HandleLogoutMessage);
            MessengerInstance.Register<DriveMountedMessage>(this, HandleDriveMountedMessage);
            MessengerInstance.Register<DriveMountFailureMessage>(this, HandleDriveMountFailureMessage);
        }

        /// <summary>
        /// Persists the dismissal before recomputing, so the recomputed visibility is false and
        /// stays false on later Init calls.
        /// </summary>
        internal void HandleOfflineBetaBannerDismissed()
        {
            this.settingsProvider.OfflineBetaBannerDismissed = true;
            settingsProvider.Save();

            SetOfflineBetaBannerVisibility();
        }

        /// <summary>
        /// Only OverQuota sets the flag; every other status clears it.
        /// </summary>
        private void HardQuotaService_QuotaStatusChanged(object sender, HardQuotaStatus e)
        {
            this.HasExceededStorageQuota = e == HardQuotaStatus.OverQuota;
        }

        /// <summary>
        /// Reads the current status from the service instead of the event arguments, which carry
        /// nothing.
        /// </summary>
        private void EndOfLifeClientService_StatusChanged(object sender, EventArgs e)
        {
            this.IsEndOfLife = this.endOfLifeClientService.IsClientEndOfLife;
        }

        /// <summary>
        /// Raising the notification makes bindings re-read the pass-through property above.
        /// </summary>
        private void AccountStorageEnforcementService_StatusChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(IsAccountStorageEnforcement));
        }

        /// <summary>
        /// A failed login sets IsLoggedIn to false, which in turn disables the authenticated
        /// commands through the constructor's handler.
        /// </summary>
        private void CurrentApp_LoginFinished(object sender, bool loginSuccess)
        {
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                this.IsLoggedIn = loginSuccess;
            });
        }

        /// <summary>
        /// Ends the busy state that HandleLogoutMessage started and clears the login-dependent
        /// flags.
        /// </summary>
        private void CurrentAppOnLogoutFinished(object sender, EventArgs eventArgs)
        {
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                this.IsBusy = false;
                this.IsLoggedIn = false;
                this.CanOpenWorkflowsDashboard = false;
            });
        }

        /// <summary>
        /// Example: a count of 3 enables the errors tab and a count of 0 disables it.
        /// </summary>
        private void ErrorsCollectionChanged(object sender, int actionsCount)
        {
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                this.EnableErrorsTab = actionsCount > 0;
            });
        }

        /// <summary>
        /// Busy stays on until either a mounted message or a mount failure message clears it.
        /// </summary>
        private void CurrentApp_DriveMountStarted(object sender, EventArgs eventArgs)
        {
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                this.IsBusy = true;
            });
        }

        private void HandleDriveMountedMessage(DriveMountedMessage message)
        {
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                this.IsDriveAvailable = true;
                this.IsBusy = false;
            });
        }

        /// <summary>
        /// Any failure marks the drive unavailable and ends busy; only the Forced reason also
        /// withdraws the remount option.
        /// </summary>
        private void HandleDriveMountFailureMessage(DriveMountFailureMessage msg)
        {
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                if (msg.FailureReason == DriveMountFailureReason.Forced)
                {
                    this.AllowDriveRemount = false;
                }
                this.IsDriveAvailable = false;
                this.IsBusy = false;
            });
        }

        /// <summary>
        /// Busy is set here and cleared when the app raises LogoutFinished.
        /// </summary>
        private void HandleLogoutMessage(LogoutMessage msg)
        {
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                IsBusy = true;
            });
        }

        /// <summary>
        /// The await lets the async command observe the remount's completion or failure.
        /// </summary>
        private async Task ExecuteRemountCommand()
        {
            await this.currentApp.RemountFuse();
        }

        /// <summary>
        /// Shared predicate for the commands that need a logged-in user, including pause and
        /// resume.
        /// </summary>
        private bool CanExecuteAuthenticatedCommands()
        {
            return IsLoggedIn;
        }

        /// <summary>
        /// True only while the user connection service reports a connection; used by the web app
        /// command and the workflows check.
        /// </summary>
        private bool CanExecuteNetworkDependentCommands()
        {
            return AppService.UserConnectionService.IsUserConnected;
        }

        /// <summary>
        /// The message asks another component to open the drive folder; the analytics event is sent
        /// afterwards.
        /// </summary>
        private void ExecuteOpenFileExplorerCommand()
        {
            MessengerInstance.Send(new OpenFileExplorerMessage());
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.OpenFolder);
        }

        /// <summary>
        /// The settings window opens first, then the dashboard is asked to close via a message.
        /// </summary>
        private void ExecuteOpenSettingsWindowCommand()
        {
            WindowManager.Show(() => new SettingsWindow(), false, null);
            MessengerInstance.Send(new CloseDashboardMessage());
        }

        private void ExecuteOpenHelpWindowCommand()
        {
            WindowManager.Show<HelpWindow>();
            MessengerInstance.Send(new CloseDashboardMessage());
        }

        /// <summary>
        /// Example: connected, account preference for approval workflows true, and roles without
        /// Client gives true. A null anywhere in the user, account or preferences chain yields
        /// false, while null roles count as not a client.
        /// </summary>
        private bool CanExecuteViewWorkflowsCommand()
        {
            if (!CanExecuteNetworkDependentCommands())
            {
                return false;
            }

            User user = IdentityService.AppUser;

            bool? accountEnabled = user?.Account?.Preferences?.EnableDocumentApprovalWorkflow;
            bool? clientUser = user?.Roles?.Contains(UserRole.Client);

            return accountEnabled.GetValueOrDefault() && !clientUser.GetValueOrDefault();
        }

        private void ExecuteViewWorkflowsCommand()
        {
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.ViewWorkflows);

            WindowManager.Show<WorkflowsWindow>();
            MessengerInstance.Send(new CloseDashboardMessage());
        }

        /// <summary>
        /// Any exception from ExitApp is swallowed, so the exit command always completes without an
        /// error.
        /// </summary>
        private async Task ExecuteExitAppCommand()
        {
            try
            {
                await this.currentApp.ExitApp();
            }
            catch
            {
                // ignored
            }
        }

        /// <summary>
        /// Builds the web address from the local user's subdomain and control plane; any exception
        /// from building the Uri or sending the message is logged instead of reaching the caller.
        /// </summary>
        private void ExecuteOpenWebAppCommand()
        {
            try
            {
                string targetUrl = $"https://{IdentityService.LocalUser?.Subdomain}.{IdentityService.LocalUser?.AppControlPlane}/";
                MessengerInstance.Send(new OpenInWebMessage(new Uri(targetUrl)));
                AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.LaunchWebsite);
            }
            catch (Exception e)
            {
                this.logger.Error(e, "Failed to execute open in website command");
            }
        }

        /// <summary>
        /// Login is started without awaiting; its outcome arrives later through LoginFinished.
        /// </summary>
        private void ExecuteLoginCommand()
        {
            this.currentApp.Login(false).Forget(null);
        }

        /// <summary>
        /// Pause and resume differ only in the IsPaused test, so while sync is enabled and the user
        /// is logged in exactly one of the two can execute.
        /// </summary>
        private bool CanExecutePauseSyncCommand()
        {
            return featurePermissionService.IsSyncEnabled && CanExecuteAuthenticatedCommands() && !this.syncTransferQueue.IsPaused;
        }

        /// <summary>
        /// After pausing, UpdateCommands lets listeners disable pause and enable resume, since
        /// IsPaused is not a property of this class.
        /// </summary>
        private void ExecutePauseSyncCommand()
        {
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Syncing(SyncingType.SyncPause));
            this.syncTransferQueue.Pause();
            OnCommandsChanged();
        }

        private bool CanExecuteResumeSyncCommand()
        {
            return featurePermissionService.IsSyncEnabled && CanExecuteAuthenticatedCommands() && this.syncTransferQueue.IsPaused;
        }

        /// <summary>
        /// Mirrors pause: resumes the queue and raises UpdateCommands so the two buttons swap.
        /// </summary>
        private void ExecuteResumeSyncCommand()
        {
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Syncing(SyncingType.SyncResume));
            this.syncTransferQueue.Resume();
            OnCommandsChanged();
        }

        /// <summary>
        /// Looks up an item by a fixed id prefix and opens its folder only when the item exists and
        /// its path maps to a mount point; otherwise nothing happens and no error is shown.
        /// </summary>
        private async Task ExecuteOpenPersonalFoldersCommand()
        {
            var (success, item) = await this.itemSearcher.TryGetItemStartingWithId("foh");
            if (success && mountPointService.TryGetMountPointPath(item.LocalPath, out var localFolderPath))
            {
                Process.Start(localFolderPath.ToString());
            }
        }

        /// <summary>
        /// Opens a support article through the shell's default handler.
        /// </summary>
        private void ExecuteConnectionUnavailableCausesCommand()
        {
            Process.Start("https://support.example/article/KB239275");
        }

        /// <summary>
        /// Opening the upgrade page is delegated to the end-of-life service.
        /// </summary>
        private void ExecuteEndOfLifeUpgradeCommand()
        {
            this.endOfLifeClientService.OpenUpgradePage();
        }

        /// <summary>
        /// Null-conditional because the event may have no subscribers.
        /// </summary>
        private void OnCommandsChanged()
        {
            UpdateCommands?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Opens a support article about beta features through the shell's default handler.
        /// </summary>
        private void ExecuteOpenBetaFeaturesLearnMoreCommand()
        {
            Process.Start("https://support.example/article/KB237762");
        }

        /// <summary>
        /// This and the context-menu variant start the same migration and differ only in which
        /// analytics event they record.
        /// </summary>
        private void ExecuteTransferSyncDataCommand()
        {
            this.syncMigrationAnalyticsService.SendDashboardMigrateOptionClicked();
            this.syncMigrationService.StartMigration();
        }

        private void ExecuteContextMenuTransferSyncDataCommand()
        {
            this.syncMigrationAnalyticsService.SendDashboardEllipsisOptionsMigrateClicked();
            this.syncMigrationService.StartMigration();
        }

        /// <summary>
        /// Hides the popup locally first, then records the dismissal and tells the migration
        /// service, which governs whether a later Init prompts again.
        /// </summary>
        private void ExecuteDismissTransferSyncPopupCommand()
        {
            ShowSyncTransferPopup = false;
            this.syncMigrationAnalyticsService.SendDashboardDismissOptionClicked();
            this.syncMigrationService.DismissMigrationPrompt();
        }

        /// <summary>
        /// Maps the tab index to an analytics tab value: 0 is recent files, 1 the queue and 2
        /// errors; any other index sends no event.
        /// </summary>
        private void SentPendoEventForDashboardTab(int selectedTabIndex)
        {
            switch (selectedTabIndex)
            {
                case 0:
                    AnalyticsService.SendTrackEvent(
                        AnalyticsService.Events.Dashboard.TaskListTabToggle(TaskListTab.RecentFiles));
                    break;
                case 1:
                    AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.TaskListTabToggle(TaskListTab.Queue));
                    break;
                case 2:
                    AnalyticsService.SendTrackEvent(
                        AnalyticsService.Events.Dashboard.TaskListTabToggle(TaskListTab.Errors));
                    break;
            }
        }
    }
}
