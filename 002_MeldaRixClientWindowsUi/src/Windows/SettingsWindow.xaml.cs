/*
 * Code-behind for the settings window. It binds the window to the shared settings view model,
 * loads it, and answers its changes with dialogs for beta-feature restarts and freed disk space.
 * LoadAsync assigns the view model before its first await, so the Loaded handler can already reach
 * the connection service, but PropertyChanged is only watched once loading has finished. Closing
 * saves the drive settings unless a reset was seen, and cancels the close if that save throws.
 * After that it detaches the handlers and persists the settings.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Exceptions;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Models.Helpers;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Windows.Cbfs.Auth.Logout;
using MeldaRix.Client.Windows.Cbfs.Messages;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Pendo.Client;
using Application = System.Windows.Forms.Application;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for SettingsWindow.xaml
    /// </summary>
    public partial class SettingsWindow 
    {
        /// <summary>
        /// Set when the view model reports IsResetting, so the next close skips FuseSettings.Save;
        /// the closing handler then clears it.
        /// </summary>
        private bool isAppReset;
        public SettingsWindow()
        {
            // Handlers are attached before InitializeComponent. LoadAsync is started without
            // awaiting it, so the constructor returns while the view model is still loading.
            Closing += SettingsWindow_Closing;
            Loaded += OnLoaded;
            Unloaded += OnUnloaded;
            InitializeComponent();
            
            Name = nameof(SettingsWindow);
            LoadAsync().Forget();
        }

        void OnLoaded(object sender, RoutedEventArgs e)
        {
           // Removing the handler before adding it keeps one subscription if Loaded fires more
           // than once, for example when the window is reloaded.
           ViewModel.AppService.ConnectionService.ConnectionChanged -= ConnectionService_ConnectionChanged;
           ViewModel.AppService.ConnectionService.ConnectionChanged += ConnectionService_ConnectionChanged;
        }

        void OnUnloaded(object sender, RoutedEventArgs e)
        {
            ViewModel.AppService.ConnectionService.ConnectionChanged -= ConnectionService_ConnectionChanged;
        }

        void ConnectionService_ConnectionChanged(object sender, MeldaRix.Client.Core.Services.Connection.ConnectionChangedEventArgs e)
        {
            // The connection event may arrive off the UI thread, so the button change is routed
            // through the dispatcher service.
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {               
                LogoutButton.Visibility = e.IsConnected ? Visibility.Visible : Visibility.Collapsed;
            });
        }

        protected override AnalyticsPage Page => AnalyticsPage.Settings;

        protected override Grid BaseLayoutRoot => LayoutRoot;

        private SfWindowsSettingsViewModel ViewModel
        {
            get => DataContext as SfWindowsSettingsViewModel;
            set => DataContext = value;
        }
        private async Task LoadAsync()
        {
            ViewModel = (SfWindowsSettingsViewModel) Ioc.ViewModelService.Settings;
            // Reset runs before LoadAsync, so values from a previous use of the shared view model
            // do not leak into this window.
            ViewModel.Reset();
            await ViewModel.LoadAsync();
            // Subscribing only after loading means property changes raised during LoadAsync do not
            // open beta or reset dialogs.
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;

            DriveConfigBlock.DataContext = ViewModel.FuseSettings;

            ViewModel.DisposableContentFreed += ViewModel_DisposableContentFreed;
            // The debug view is shown only while automation mode is on.
            DebugView.Visibility = IsDebugFeaturesEnabled() ? Visibility.Visible : Visibility.Collapsed;
            LogoutButton.Visibility = ViewModel.AppService.UserConnectionService.IsUserConnected ? Visibility.Visible : Visibility.Collapsed;
        }


        private void OnAppReset()
        {
            isAppReset = true;
            ViewModel.SetLaunchOnStartupWithoutAnalytics(true);
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Any notification for IsResetting counts as a reset, whatever the new value is.
            if (e.PropertyName == nameof(ViewModel.IsResetting))
            {
                OnAppReset();
            }

            // The prompt appears only when the toggle differs from its previous value, so
            // switching it back to where it was saves nothing and shows no dialog.
            if (e.PropertyName == nameof(ViewModel.BetaFeaturesEnabledByUser) && ViewModel.BetaFeaturesEnabledByUser != ViewModel.BetaFeaturesPrevToggleValue)
            {
                ViewModel.SaveBetaFeaturesUserSetting();
                OnToggleBetaFeature();
            }

            // Runs for every property change, including ones that matched neither check above.
            ViewModel.UpdateLocalUserProperties();
        }

        private void OnToggleBetaFeature()
        {
            // The text depends on the new toggle state. OK, labelled Restart, applies the setting,
            // while Cancel undoes the toggle. There is no close button, so the user must choose
            // one of the two.
            new MessageDialog(ViewModel.BetaFeaturesEnabledByUser ? AppResources.Message_EnableBetaFeatures_User : AppResources.Message_DisableBetaFeatures_User)
            {
                HasCloseButton = false,
                HasOkButton = true,
                HasCancelButton = true,
                OkCommandText = AppResources.Action_Restart,
                OkCommand = ViewModel.UpdateBetaFeaturesSettingsCommand,
                CancelCommand = ViewModel.CancelBetaFeaturesToggleCommand,
                
            }.Show();
        }

        /// <summary>
        /// This is async void, so e.Cancel only takes effect if it is set before the first await.
        /// The catch below sets it while the handler is still synchronous. The later await on
        /// SaveSettingsAsync does not hold the window open.
        /// </summary>
        private async void SettingsWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            InProgressOverlay.Visibility = Visibility.Visible;
            // Pumps pending messages before the blocking save starts.
            Application.DoEvents();

            if (ViewModel != null)
            {
                try
                {
                    if (!isAppReset)
                    {
                        ViewModel.FuseSettings.Save();
                    }

                    isAppReset = false;
                }
                catch
                {
                    // Any exception from the save keeps the window open. The user is told the
                    // drive is in use, and OK reverts the drive selection through
                    // UpdateDriveOptions.
                    e.Cancel = true;
                    InProgressOverlay.Visibility = Visibility.Collapsed;
                    new MessageDialog(AppResources.Settings_DriveInUse) 
                    {
                        OkCommand = new RelayCommand(UpdateDriveOptions),
                        ParentWindow = this
                    }.Show();

                    return;
                }

                ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
                ViewModel.DisposableContentFreed -= ViewModel_DisposableContentFreed;
                await ViewModel.SaveSettingsAsync();
            }

            // The UI settings are saved and the messenger registration is removed even when no
            // view model was ever set.
            SettingsProvider.UISettings.Save();
            Ioc.Messenger.Unregister(this);
        }

        private void UpdateDriveOptions()
        {
            ViewModel.FuseSettings.RevertDriveSelection();
        }

        private void LogoutButton_Click(object sender, RoutedEventArgs e)
        {
            var confirmationDialog = new LogoutConfirmationDialog(
                ServiceLocator.Current.GetInstance<LogoutConfirmationViewModel>());

            // The dialog is shown modally, owned by the open settings window, and CanLogout is
            // read only after it closes.
            WindowManager.ShowDialog(() => confirmationDialog, true, WindowManager.GetExisting<SettingsWindow>());

            if (confirmationDialog.CanLogout)
            {
                // Checking ClearCache maps to NoCache, which clears the cache; unchecking it maps to User, which keeps it.
                LogoutReason logoutReason = confirmationDialog.ClearCache ? LogoutReason.NoCache : LogoutReason.User;
                ExecuteLogout(logoutReason);
            }
        }

        private void ExecuteLogout(LogoutReason logoutReason)
        {
            ViewModel.LogoutCommand.Execute(logoutReason);
            // Closing after the logout command runs the Closing handler, which saves settings as
            // usual.
            Close();
        }

        private void ViewModel_DisposableContentFreed(SfWindowsSettingsViewModel.DisposableContentFreedEventArgs args)
        {
            // When a vacuum is needed, the freed size is shown and the Cancel button, labelled as
            // a restart, runs the vacuum command. Otherwise the freed byte count is broadcast as a
            // message.
            if (args.ShouldVacuum)
            {
                string formattedTotalBytes = FileSizeHelper.GetFileSizeStringFromBytesRounded(args.DisposableContentBytesFree);
                new MessageDialog(string.Format(AppResources.Message_ConfirmFreeSpace, formattedTotalBytes))
                {
                    HasCloseButton = false, 
                    HasOkButton = true, 
                    HasCancelButton = true, 
                    CancelCommand = ViewModel.VacuumDatabasesCommand, 
                    CancelCommandText = AppResources.Action_Restart + " " + AppResources.Title_ObrotroFiles,
                    OkCommandText = AppResources.Close
                }.Show();
                return;
            }

            Ioc.Messenger.Send(new SpaceFreedNotificationMessage {BytesFreed = args.DisposableContentBytesFree});
        }

        private void LearnMoreLink_OnClick(object sender, RoutedEventArgs e)
        {
            // Opens the help article through the shell's default handler.
            Process.Start("https://support.example/article/drive-space");
        }

        private bool IsDebugFeaturesEnabled()
        {
            return ViewModel.IsAutomationModeEnabled;
        }
    }
}
