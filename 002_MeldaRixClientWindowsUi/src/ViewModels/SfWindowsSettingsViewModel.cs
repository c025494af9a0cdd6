/*
 * Backs the Windows settings screen by extending the shared settings view model with startup
 * launch, co-editing, beta features, conflict resolution, disk space, sync selection, reset and
 * logout. The constructor stores services, creates commands and reads the persisted co-editing
 * flag. LoadAsync must then run to pull the registry startup value, beta-feature state, sync
 * permission and storage-enforcement status, and to subscribe to enforcement changes. The startup,
 * co-editing and conflict-resolution setters send an analytics event only when the value actually
 * changes. Restart, logout and reset all reach the app object lazily through CurrentApp.
 */
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;
using MeldaRix.Client.Windows.Cbfs.Content;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Database.Vacuum;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.ViewModels;
using MeldaRix.Client.Windows.COM;
using MeldaRix.Client.Windows.Models.App;
using MeldaRix.Client.Windows.Models.Enums;
using MeldaRix.Client.Windows.Models.Types;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.Services.Analytics;
using MeldaRix.Client.Windows.Ui.Settings;
using MeldaRix.Client.Windows.Ui.Windows;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class SfWindowsSettingsViewModel : SettingsViewModel
    {
        /// <summary>
        /// Resolved only on first access of CurrentApp, not at construction time.
        /// </summary>
        private readonly Lazy<ISfWindowsApp> currentAppLazy;
        private readonly IConnectionService connectionService;
        private readonly IBetaFeaturesService betaFeaturesService;
        private readonly IFileContentService fileContentService;
        private readonly IDbVacuumService dbVacuumService;
        private readonly IAppConfigSettingsProvider appConfigSettings;
        private readonly IFolderTreeViewModelFactory folderTreeViewModelFactory;
        private readonly IFeaturePermissionService featurePermissionService;
        private readonly ILogger logger;
        private readonly DiskUsageViewModel diskUsageViewModel;
        private readonly IMeldaRixRegistryWrapper registryHelper;
        private readonly IAutoConflictResolutionService autoConflictResolutionService;
        private readonly IAccountStorageEnforcementService accountStorageEnforcementService;
        private readonly ISettingsProvider settingsProvider;

        internal bool BetaFeaturesPrevToggleValue = false;  // This field is to monitor the change of the toggle for beta features

        private bool launchOnStartup;
        private bool isWopiCoEditingEnabled;
        /// <summary>
        /// True only while ResetApp is between its settings reset and the end of the awaited
        /// logout.
        /// </summary>
        private bool isResetting = false;
        private bool simulateOfflineMode = false;
        private bool betaFeaturesEnabledByUser = false;
        private bool canUserToggleBetaFeatures = false;
        private RelayCommand freeDiskSpaceCommand;
        private RelayCommand vacuumDatabasesCommand;
        private RelayCommand freeSpaceLearnMoreLinkCommand;
        private SyncSelectionViewModel syncSelectionViewModel;
        private bool showOfflineSyncSettings;

        public SfWindowsSettingsViewModel(IAppService appService, IMessenger messenger, ICredentialStorageProvider credentialStorage, ILocalUserService localUserService,
            IUIDispatcherService dispatcherService, IFuseSettingsViewModel fuseSettings, Lazy<ISfWindowsApp> currentAppLazy,
            IConnectionService connectionService, IBetaFeaturesService betaFeaturesService, IFileContentService fileContentService, IDbVacuumService dbVacuumService,
            IAppConfigSettingsProvider appConfigSettings, IFolderTreeViewModelFactory folderTreeViewModelFactory, IFeaturePermissionService featurePermissionService,
            ILogger logger, DiskUsageViewModel diskUsageViewModel, SyncSelectionViewModel syncSizeViewModel, IMeldaRixRegistryWrapper registryHelper, IIdentityService identityService,
            IAutoConflictResolutionService autoConflictResolutionService, IAccountStorageEnforcementService accountStorageEnforcementService,
            ISettingsProvider settingsProvider)
            : base(appService, messenger, credentialStorage, localUserService, dispatcherService, identityService)
        {
            this.currentAppLazy = currentAppLazy;
            this.connectionService = connectionService;
            this.betaFeaturesService = betaFeaturesService;
            this.fileContentService = fileContentService;
            this.dbVacuumService = dbVacuumService;
            this.appConfigSettings = appConfigSettings;
            this.folderTreeViewModelFactory = folderTreeViewModelFactory;
            this.featurePermissionService = featurePermissionService;
            this.logger = logger;
            this.diskUsageViewModel = diskUsageViewModel;
            // Assigned through the private setter, so a change notification is raised for
            // SyncSelectionViewModel.
            SyncSelectionViewModel = syncSizeViewModel;
            this.registryHelper = registryHelper;
            this.autoConflictResolutionService = autoConflictResolutionService;
            this.accountStorageEnforcementService = accountStorageEnforcementService;
            this.settingsProvider = settingsProvider;
            FuseSettings = fuseSettings;

            // Starts as false and sends no analytics; LoadAsync later replaces this with the value
            // read from the registry.
            SetLaunchOnStartupWithoutAnalytics(false);
            // Fills the options list with each value of FileConflictResolutionType.
            ConflictResolutionOptions.AddRange(Enum.GetValues(typeof(FileConflictResolutionType)));

            ResetCommand = new AsyncRelayCommand(ExecuteResetCommand);
            LogoutCommand = new RelayCommand<LogoutReason>(ExecuteLogoutCommand);
            UpdateBetaFeaturesSettingsCommand = new RelayCommand(ExecuteUpdateBetaFeaturesSettingCommand);
            CancelBetaFeaturesToggleCommand = new RelayCommand(ExecuteCancelBetaFeaturesToggleCommand);
            ManageSyncCommand = new RelayCommand(ExecuteManageSyncCommand);
            RefreshStorageEnforcementCommand = new AsyncRelayCommand(ExecuteRefreshStorageEnforcementCommand);

            // A missing key or a stored false yields false. Because the field starts false, a
            // stored true runs the setter's full path during construction: it logs, saves the
            // value again and sends an analytics event.
            IsWopiCoEditingEnabled = settingsProvider.TryGetValue("IsWopiCoEditingEnabled", out bool isEnabled) && isEnabled;
        }

        public List<FileConflictResolutionType> ConflictResolutionOptions { get; } = new List<FileConflictResolutionType>();

        /// <summary>
        /// Reads straight from the service with no local field.
        /// AccountStorageEnforcementService_StatusChanged raises the notification for it.
        /// </summary>
        public bool IsAccountStorageEnforcement => accountStorageEnforcementService.IsAccountStorageEnforcement;

        /// <summary>
        /// Raised once per free-space run, after clearing finishes, with the bytes freed and
        /// whether a manual vacuum is supported.
        /// </summary>
        public event Action<DisposableContentFreedEventArgs> DisposableContentFreed;

        private ISfWindowsApp CurrentApp => currentAppLazy.Value;

        #region Properties

        public bool LaunchOnStartup
        {
            get => launchOnStartup;
            set
            {
                // Set returns true only when the value differs, so assigning the current value
                // sends no event.
                if (Set(nameof(LaunchOnStartup), ref launchOnStartup, value))
                {
                    AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Settings(SettingOption.LaunchOnStartUp, EventPropertyName.Launch, value));
                }
            }
        }

        public bool IsWopiCoEditingEnabled
        {
            get => isWopiCoEditingEnabled;
            set
            {
                if (isWopiCoEditingEnabled != value)
                {
                    isWopiCoEditingEnabled = value;
                    OnPropertyChanged(nameof(IsWopiCoEditingEnabled));

                    // Besides notifying, this pushes the value to Globals, logs it and persists it
                    // under the same key the constructor reads.
                    Globals.IsWopiCoEditingEnabled = value;
                    logger.Info($"MS Office Co-editing is {(isWopiCoEditingEnabled ? "Enabled" : "Disabled")}");
                    settingsProvider.Add("IsWopiCoEditingEnabled", value);
                    settingsProvider.Save();

                    AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Settings(SettingOption.CoEditToggle, EventPropertyName.IsCoEditEnabled, value));
                }
            }
        }

        /// <summary>
        /// Uses the same Set overload as the property but skips analytics. The constructor and
        /// LoadAsync call it, so these programmatic updates are not reported as user toggles.
        /// </summary>
        public void SetLaunchOnStartupWithoutAnalytics(bool isStartUp)
            => Set(nameof(LaunchOnStartup), ref launchOnStartup, isStartUp);

        public bool IsResetting
        {
            get => isResetting;
            private set => Set(ref isResetting, value);
        }

        /// <summary>
        /// True whenever the app config holds an AutomationMode key, whatever its value.
        /// </summary>
        public bool IsAutomationModeEnabled => appConfigSettings.ContainsKey<object>("AutomationMode");

        [AutoNotifierChanged(nameof(SimulateOfflineModeChanged))]
        public bool SimulateOfflineMode
        {
            get => simulateOfflineMode;
            set
            {
                if (simulateOfflineMode != value)
                {
                    simulateOfflineMode = value;
                    OnPropertyChanged(nameof(SimulateOfflineMode));
                    // Called after the notification so the connection service receives the already
                    // stored value.
                    SimulateOfflineModeChanged();
                }
            }
        }

        public bool BetaFeaturesEnabledByUser
        {
            get => betaFeaturesEnabledByUser;
            set => Set(ref betaFeaturesEnabledByUser, value);
        }

        public bool CanUserToggleBetaFeatures
        {
            get => canUserToggleBetaFeatures;
            set => Set(ref canUserToggleBetaFeatures, value);
        }
        #endregion Properties

        #region Commands

        public System.Windows.Input.ICommand ResetCommand { get; }
        public RelayCommand<LogoutReason> LogoutCommand { get; }
        public System.Windows.Input.ICommand UpdateBetaFeaturesSettingsCommand { get; }
        public System.Windows.Input.ICommand CancelBetaFeaturesToggleCommand { get; }
        public System.Windows.Input.ICommand RefreshStorageEnforcementCommand { get; }

        [AutoCommand]
        public RelayCommand FreeDiskSpaceCommand => freeDiskSpaceCommand ??= new RelayCommand(async () => await ExecuteFreeDiskSpaceCommand());

        [AutoCommand]
        public RelayCommand VacuumDatabasesCommand => vacuumDatabasesCommand ??= new RelayCommand(ExecuteVacuumDatabasesCommand);

        [AutoCommand]
        public RelayCommand FreeSpaceLearnMoreLinkCommand => freeSpaceLearnMoreLinkCommand ??= new RelayCommand(ExecuteFreeSpaceLearnMoreLinkCommand);

        public RelayCommand ManageSyncCommand { get; }
        public SyncSelectionViewModel SyncSelectionViewModel
        {
            get => syncSelectionViewModel;
            private set => Set(ref syncSelectionViewModel, value);
        }

        public bool ShowOfflineSyncSettings
        {
            get => showOfflineSyncSettings;
            private set => Set(ref showOfflineSyncSettings, value);
        }
        #endregion Commands

        public IFuseSettingsViewModel FuseSettings { get; }

        public FileConflictResolutionType CurrentConflictResolutionOption
        {
            // No local field: the service holds the value, so reads always reflect its current
            // setting.
            get => autoConflictResolutionService.ConfiguredResolutionType;
            set
            {
                if (autoConflictResolutionService.ConfiguredResolutionType != value)
                {
                    autoConflictResolutionService.ConfiguredResolutionType = value;
                    AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Settings(SettingOption.HandleConflict, EventPropertyName.Resolution, value));
                }
            }
        }

        /// <summary>
        /// Order matters. The base load runs first, then startup and beta state are refreshed
        /// without analytics. Email and the beta flag are raised explicitly, because Set notifies
        /// only on change. Removing the handler before adding it keeps exactly one subscription
        /// when LoadAsync runs more than once. Sync selection loads last and is awaited, so
        /// LoadAsync completes only after it does.
        /// </summary>
        public async Task LoadAsync()
        {
            await base.LoadAsync();
            SetLaunchOnStartupWithoutAnalytics(MeldaRixRegistryWrapper.ShouldLaunchOnStartup());
            SetBetaFeaturesVisibility();
            FuseSettings.Load();
            RaisePropertyChanged(nameof(Email));
            RaisePropertyChanged(nameof(BetaFeaturesEnabledByUser));
            ShowOfflineSyncSettings = featurePermissionService.IsSyncEnabled;
            accountStorageEnforcementService.StatusChanged -= AccountStorageEnforcementService_StatusChanged;
            accountStorageEnforcementService.StatusChanged += AccountStorageEnforcementService_StatusChanged;
            await SyncSelectionViewModel.LoadAsync();
        }

        private void SetBetaFeaturesVisibility()
        {
            BetaFeaturesEnabledByUser = betaFeaturesService.IsBetaFeaturesEnabledByUser();
            // The admin setting decides whether the toggle can be changed, independently of the
            // user's own choice.
            CanUserToggleBetaFeatures = betaFeaturesService.IsBetaFeaturesEnabledByAdmin();
            // Snapshot of the user value at load time; ExecuteCancelBetaFeaturesToggleCommand
            // restores and saves it.
            BetaFeaturesPrevToggleValue = BetaFeaturesEnabledByUser;
        }

        public void UpdateLocalUserProperties()
        {
            base.UpdateLocalUserProperties();
            // Writes the current LaunchOnStartup value to the registry after the base properties
            // are updated.
            registryHelper.SetLaunchOnStartup(LaunchOnStartup);
            FuseSettings.UpdateLocalUserProperties();
        }

        private void ExecuteUpdateBetaFeaturesSettingCommand()
        {
            logger.Info($"User ok'd beta feature toggle operation. New value of {nameof(BetaFeaturesEnabledByUser)}: {BetaFeaturesEnabledByUser}");
            // This command does not save BetaFeaturesEnabledByUser; only
            // SaveBetaFeaturesUserSetting writes it. The restart task is not awaited.
            CurrentApp.RestartApp().Forget();
        }

        private void ExecuteCancelBetaFeaturesToggleCommand()
        {
            logger.Info("User cancelled beta feature toggle operation");
            // Restores the value captured in SetBetaFeaturesVisibility and writes it back, undoing
            // the user's toggle in the stored setting as well.
            BetaFeaturesEnabledByUser = BetaFeaturesPrevToggleValue;
            SaveBetaFeaturesUserSetting();
        }

        private void ExecuteLogoutCommand(LogoutReason reason)
        {
            // Only UserInitiatedWithClearCache counts as deleting data in the analytics event. The
            // reason itself is passed unchanged to Logout.
            var deleteData = reason == LogoutReason.UserInitiatedWithClearCache;

            AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Settings(SettingOption.SignOut, EventPropertyName.DeleteData, deleteData));

            // The message is sent before the logout task starts, and that task is not awaited.
            MessengerInstance.Send(new LogoutMessage());
            CurrentApp.Logout(reason).Forget();
        }

        private async Task ExecuteResetCommand()
        {
            ResetAppConfirmationDialog confirmationDialog = new ResetAppConfirmationDialog();
            // The dialog is parented to an existing settings window, and its ResetApp flag is read
            // after ShowDialog returns.
            WindowManager.ShowDialog(() => confirmationDialog, false, WindowManager.GetExisting<SettingsWindow>());

            // Reset runs only when the flag is true; any other value leaves everything untouched.
            if (confirmationDialog.ResetApp == true)
            {
                AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Settings(SettingOption.ResetApp, EventPropertyName.None, null));
                await ResetApp();
            }
        }

        private void ExecuteManageSyncCommand()
        {
            // The view model is built on the calling thread, while creating and showing the window
            // is handed to the dispatcher service.
            FolderTreeViewModel viewModel = folderTreeViewModelFactory.GetViewModel(GetRootFolder(), false, false);
            DispatcherService.CheckBeginInvokeOnUI(() =>
                WindowManager.Show(() => new FolderTreeWindow(viewModel, diskUsageViewModel, SyncSelectionViewModel), false, null));
        }

        private async Task ExecuteRefreshStorageEnforcementCommand()
        {
            // Only refreshes the service. Any resulting status change reaches the UI through
            // StatusChanged.
            await accountStorageEnforcementService.GetAccountStorageEnforcementFromAPI();
        }

        private void AccountStorageEnforcementService_StatusChanged(object sender, EventArgs e)
        {
            OnPropertyChanged(nameof(IsAccountStorageEnforcement));
        }

        /// <summary>
        /// IsResetting brackets the settings reset and the awaited logout. If either step throws,
        /// IsResetting stays true and no tray message is sent.
        /// </summary>
        private async Task ResetApp()
        {
            IsResetting = true;
            Services.SettingsProvider.UISettings.ResetSettings();
            FuseSettings.ResetDefaultForUser();
            // Unlike the logout command, this logout is awaited, so the success message follows
            // its completion.
            await CurrentApp.Logout(LogoutReason.UserInitiatedResetApp);
            IsResetting = false;
            MessengerInstance.Send(new ShowSystemTrayMessage(AppResources.Settings_ResetSuccessfully, AppResources.Settings_ResetAppSettings));
        }

        internal void SaveBetaFeaturesUserSetting()
        {
            betaFeaturesService.SaveUserSetting(BetaFeaturesEnabledByUser);
        }

        /// <summary>
        /// Casts to the concrete ConnectionService to set the simulation flag. A different
        /// implementation would throw InvalidCastException here.
        /// </summary>
        private void SimulateOfflineModeChanged()
        {
            ((Services.ConnectionService)connectionService).SimulateOfflineMode = SimulateOfflineMode;
        }

        /// <summary>
        /// Root entry for the folder tree: local id 0 placed under InternalPath.Root.
        /// </summary>
        private FileSystemFolder GetRootFolder()
        {
            return new FileSystemFolder
            {
                LocalId = new LocalId(0u),
                ParentPath = InternalPath.Root
            };
        }

        #region Disk space commands
        private async Task ExecuteFreeDiskSpaceCommand()
        {
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Settings(SettingOption.FreeUpSpace, EventPropertyName.None, null));
            // Clearing runs on a thread-pool thread. Its return value is the byte count reported
            // as DisposableContentBytesFree.
            var diskSpaceFreeBytes = await Task.Run(() => fileContentService.ClearDisposable());

            // With no subscribers, the null-conditional call drops the result, and the clear has
            // still happened.
            DisposableContentFreed?.Invoke(new DisposableContentFreedEventArgs
            {
                DisposableContentBytesFree = diskSpaceFreeBytes,
                ShouldVacuum = dbVacuumService.IsManualVacuumSupported()
            });
        }

        private void ExecuteVacuumDatabasesCommand()
        {
            logger.Info("User chose to vacuum databases, restarting the app");
            // Hands the /vacuumdb argument to the restart; the returned task is not awaited.
            CurrentApp.RestartApp("/vacuumdb").Forget();
        }

        private void ExecuteFreeSpaceLearnMoreLinkCommand()
        {
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.Settings(SettingOption.LearnMore, EventPropertyName.None, null));
            // Sends its analytics event before opening the documentation page through
            // Process.Start.
            System.Diagnostics.Process.Start("https://docs.vendor.example/en-us/desktop-app/windows/settings.html");
        }

        /// <summary>
        /// Payload for DisposableContentFreed. Both values are set together in
        /// ExecuteFreeDiskSpaceCommand.
        /// </summary>
        public class DisposableContentFreedEventArgs
        {
            public long DisposableContentBytesFree { get; set; }
            public bool ShouldVacuum { get; set; }
        }

        #endregion Disk space commands
    }
}
