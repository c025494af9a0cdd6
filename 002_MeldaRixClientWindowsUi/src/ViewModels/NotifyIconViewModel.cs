/*
 * Drives the system tray icon by folding login, connection, conflict, failed-action and
 * end-of-life signals into one SFIconState flag set. Messenger requests that set or clear a flag
 * feed into the same set, and the icon and tooltip are updated only when it changes. Every signal
 * goes through SetIconState or UnsetIconState, which remember the previous state and pass it to
 * UpdateTaskbarIcon. That way the icon and tooltip are touched only on a real transition. The
 * isLoggedIn field is updated by session events; it gates the settings, manage-sync and login
 * commands and decides which entries UpdateContextMenu puts into Actions. The constructor runs
 * Load, which applies the current network state, subscribes to service events and builds the first
 * menu.
 */
using System;
using System.Collections.ObjectModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Resources;
using AutoNotifier;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows;
using MeldaRix.Client.Windows.Cbfs;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Cbfs.Permissions;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Notifications;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.Windows;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class NotifyIconViewModel : SFViewModelBase
    {
        private RelayCommand doubleClickCommand;
        private RelayCommand leftClickCommand;
        /// <summary>
        /// Combined flag set of every active tray condition; several can be on at once, for example
        /// NetworkUnavailable together with UserNotLoggedIn.
        /// </summary>
        private SFIconState iconState;
        private RelayCommand loginCommand;
        private RelayCommand showSettingsCommand;
        private AsyncRelayCommand exitCommand;
        private RelayCommand showHelpCommand;
        private RelayCommand manageSyncCommand;

        private readonly ITaskbarIconHelper taskbarIconHelper;
        private readonly ISfWindowsApp currentApp;
        private readonly ILoginService loginService;
        private readonly IConflictDetectionService conflictDetectionService;
        private readonly IUIDispatcherService dispatcherService;
        private readonly IFailedActionService failedActionService;
        private readonly IFeaturePermissionService featurePermissionService;
        private readonly IConnectionChangeHandler connectionChangeHandler;
        private readonly INotificationManagerWrapper notificationManager;
        private readonly IEndOfLifeClientService endOfLifeClientService;
        private readonly SfWindowsSettingsViewModel sfWindowsSettingsViewModel;
        /// <summary>
        /// Context menu entries bound to the tray; UpdateContextMenu clears and refills them
        /// whenever the login state changes.
        /// </summary>
        public ObservableCollection<MenuItemActionViewModel> Actions { get; } = new ObservableCollection<MenuItemActionViewModel>();

        /// <summary>
        /// Starts false and is written only by the session-created and session-deleted handlers, so
        /// until a session is created the menu offers Login instead of Settings.
        /// </summary>
        private bool isLoggedIn;

        [AutoCommand]
        public RelayCommand DoubleClickCommand => doubleClickCommand ?? (doubleClickCommand = new RelayCommand(ExecuteDoubleClickCommand));

        [AutoCommand]
        public RelayCommand LeftClickCommand => leftClickCommand ?? (leftClickCommand = new RelayCommand(ExecuteLeftClickCommand));

        public SFIconState IconState
        {
            get { return iconState; }
            private set
            {
                // Raises the change notification only on a real change; the compound assignments
                // in SetIconState and UnsetIconState both go through this setter.
                if (!iconState.Equals(value))
                {
                    iconState = value;
                    OnPropertyChanged(nameof(IconState));
                }
            }
        }

        [AutoCommand]
        private RelayCommand LoginCommand => loginCommand ?? (loginCommand = new RelayCommand(ExecuteLoginCommand));

        [AutoCommand]
        private RelayCommand ShowSettingsCommand => showSettingsCommand ?? (showSettingsCommand = new RelayCommand(ExecuteShowSettingsCommand));

        [AutoCommand]
        private AsyncRelayCommand ExitCommand => exitCommand ?? (exitCommand = new AsyncRelayCommand(ExecuteExitCommand));

        [AutoCommand]
        private RelayCommand ShowHelpCommand => showHelpCommand ?? (showHelpCommand = new RelayCommand(ExecuteShowHelpCommand));

        [AutoCommand]
        private RelayCommand ManageSyncCommand => manageSyncCommand ?? (manageSyncCommand = new RelayCommand(ExecuteManageSyncCommand, CanExecuteManageSyncCommand));

        public NotifyIconViewModel(
            IAppService appService,
            IMessenger messenger,
            ISfWindowsApp currentApp,
            IUIDispatcherService dispatcherService,
            ITaskbarIconHelper taskbarIconHelper,
            ILoginService loginService,
            IConflictDetectionService conflictDetectionService,
            IFailedActionService failedActionService,
            IIdentityService identityService,
            IFeaturePermissionService featurePermissionService,
            IConnectionChangeHandler connectionChangeHandler,
            INotificationManagerWrapper notificationManager,
            IEndOfLifeClientService endOfLifeClientService,
            SfWindowsSettingsViewModel sfWindowsSettingsViewModel)
            : base(appService, messenger, dispatcherService, identityService)
        {
            // Gives UpdateIcon and UpdateToolTipText an error-free baseline before Load applies
            // the connection state.
            this.IconState = SFIconState.ErrorFree;
            this.taskbarIconHelper = taskbarIconHelper;
            this.currentApp = currentApp;
            this.loginService = loginService;
            this.conflictDetectionService = conflictDetectionService;
            this.dispatcherService = dispatcherService;
            this.failedActionService = failedActionService;
            this.featurePermissionService = featurePermissionService;
            this.connectionChangeHandler = connectionChangeHandler;
            this.sfWindowsSettingsViewModel = sfWindowsSettingsViewModel;

            this.notificationManager = notificationManager;
            this.endOfLifeClientService = endOfLifeClientService;

            this.Load();
        }

        private void Load()
        {
            // Runs before the handlers are attached, so an offline start already carries
            // NetworkUnavailable and shows the error icon; later changes arrive through
            // ConnectionStateChanged.
            UpdateIconForConnectionStateChanged(this.connectionChangeHandler.IsOnline);
            this.IsLoaded = true;
            this.RegisterEventHandlers();
            // isLoggedIn is still false here, so the first menu is Login, Help, Exit.
            this.UpdateContextMenu();
        }

        /// <summary>
        /// Wires messenger traffic to this view model, such as ShowSystemTrayMessage posted by
        /// OnboardingViewModel and external requests to set or clear icon flags.
        /// </summary>
        protected override void RegisterMessages()
        {
            this.MessengerInstance.TryRegisterOnUIThread<CloseDashboardMessage>(this, this.HandleCloseDashboardMessage);
            this.MessengerInstance.TryRegisterOnUIThread<ShowSystemTrayMessage>(this, this.HandleShowSystemTrayMessage);
            this.MessengerInstance.TryRegisterOnUIThread<SetSystemTrayIconStateMessage>(this, this.HandleSetSystemTrayIconStateMessage);
            this.MessengerInstance.TryRegisterOnUIThread<UnsetSystemTrayIconStateMessage>(this, this.HandleUnsetSystemTrayIconStateMessage);
        }

        private void RegisterEventHandlers()
        {
            // A login start sets UserNotLoggedIn, only a successful CreateSessionFinished clears
            // it, and DeleteSessionFinished sets it again.
            this.loginService.LogInNewUserStarted += (sender, args) => this.UpdateIconForLoginStarted();
            this.loginService.CreateSessionFinished += (sender, args) => this.UpdateIconForSessionCreated(args.IsSessionCreated);
            this.loginService.DeleteSessionFinished += (sender, args) => this.UpdateIconForSessionDeleted();

            // The conflict and failed-action handlers ignore the event args and re-read the full
            // current state, so each call leaves the flag matching what is there now.
            this.conflictDetectionService.ConflictedActionCollectionChanged += (sender, args) =>
                this.UpdatedIconForConflictedActionsChanged();
            this.failedActionService.FailedActionsChanged += (sender, args) => this.UpdateIconForFailedActionsChanged();

            this.connectionChangeHandler.ConnectionStateChanged += (sender, isOnline) => this.UpdateIconForConnectionStateChanged(isOnline);

            this.endOfLifeClientService.StatusChanged += (sender, args) => this.EndOfLifeClientService_StatusChanged();
        }

        private void EndOfLifeClientService_StatusChanged()
        {
            // Mirrors IsClientEndOfLife into the ClientEndOfLife flag, whose tooltip text outranks
            // every other condition.
            if (this.endOfLifeClientService.IsClientEndOfLife)
            {
                this.SetIconState(SFIconState.ClientEndOfLife);
            }
            else
            {
                this.UnsetIconState(SFIconState.ClientEndOfLife);
            }
        }

        private void UpdateIconForConnectionStateChanged(bool isOnline)
        {
            if (isOnline)
            {
                this.UnsetIconState(SFIconState.NetworkUnavailable);
            }
            else
            {
                this.SetIconState(SFIconState.NetworkUnavailable);
            }
        }

        private void UpdateIconForFailedActionsChanged()
        {
            // Any failed action at all raises UnrecoverableErrors; conflicts map separately to
            // RecoverableErrors, and both share the same errors tooltip.
            if (this.failedActionService.GetFailedActions().Count > 0)
            {
                this.SetIconState(SFIconState.UnrecoverableErrors);
            }
            else
            {
                this.UnsetIconState(SFIconState.UnrecoverableErrors);
            }
        }

        private void UpdatedIconForConflictedActionsChanged()
        {
            if (this.conflictDetectionService.ConflictedActions.Any())
            {
                this.SetIconState(SFIconState.RecoverableErrors);
            }
            else
            {
                this.UnsetIconState(SFIconState.RecoverableErrors);
            }
        }

        private void UpdateIconForSessionDeleted()
        {
            // Deleting a session marks the user logged out, sets UserNotLoggedIn and rebuilds the
            // menu to Login, Help, Exit.
            this.isLoggedIn = false;

            var iconStateToSet = SFIconState.UserNotLoggedIn;
            this.SetIconState(iconStateToSet);
            this.UpdateContextMenu();
        }

        private void UpdateIconForSessionCreated(bool isAuthenticated)
        {
            // A failed session creation records isLoggedIn as false but leaves the flags and menu
            // untouched, so the UserNotLoggedIn flag set at login start stays on.
            this.isLoggedIn = isAuthenticated;

            if (isAuthenticated)
            {
                this.UnsetIconState(SFIconState.UserNotLoggedIn);
                this.UpdateContextMenu();
            }
        }

        private void UpdateIconForLoginStarted()
        {
            // Login has been initiated, but has not yet completed
            var iconState = SFIconState.UserNotLoggedIn;
            this.SetIconState(iconState);
        }

        private void HandleUnsetSystemTrayIconStateMessage(UnsetSystemTrayIconStateMessage msg)
        {
            this.UnsetIconState(msg.IconState);
        }

        private void HandleSetSystemTrayIconStateMessage(SetSystemTrayIconStateMessage msg)
        {
            this.SetIconState(msg.IconState);
        }

        private void SetIconState(SFIconState iconState)
        {
            var prevIconState = this.IconState;
            // ORs the flag in; setting a flag that is already on leaves IconState equal, so no
            // notification fires and UpdateTaskbarIcon sees no change.
            this.IconState |= iconState;
            this.UpdateTaskbarIcon(prevIconState);
        }

        private void UnsetIconState(SFIconState iconState)
        {
            var prevIconState = this.IconState;
            // Clears only the given bits; every other active condition stays set.
            this.IconState &= ~iconState;
            this.UpdateTaskbarIcon(prevIconState);
        }

        /// <summary>
        /// Example: NetworkUnavailable is on and UserNotLoggedIn is added. The icon stays the error
        /// icon because the state was already not ErrorFree, but the tooltip changes to the
        /// not-signed-in text.
        /// </summary>
        private void UpdateTaskbarIcon(SFIconState prevIconState)
        {
            this.UpdateIcon(prevIconState);
            this.UpdateToolTipText(prevIconState);
        }

        /// <summary>
        /// Swaps the image only on the transition between ErrorFree and any other state; moving
        /// between two error states keeps the one shared error icon.
        /// </summary>
        private void UpdateIcon(SFIconState prevIconState)
        {
            // No error state flags set. Reset icon to default icon
            if (prevIconState != SFIconState.ErrorFree && this.IconState == SFIconState.ErrorFree)
            {
                this.SetIcon(ImageResources.WindowIcon);
                return;
            }

            // Error state flags set. Set default error icon
            if (prevIconState == SFIconState.ErrorFree && this.IconState != SFIconState.ErrorFree)
            {
                this.SetIcon(ImageResources.ErrorIcon);
            }
        }

        private void UpdateToolTipText(SFIconState prevIconState)
        {
            // Skips when nothing changed, which covers setting an already-set flag or clearing one
            // that was not set.
            if (prevIconState == this.IconState)
            {
                return;
            }

            // The chain picks one text by priority: end of life, then not signed in, then storage
            // enforcement, then either error kind. NetworkUnavailable alone falls through to the
            // plain app name.
            if (this.IconState.HasFlag(SFIconState.ClientEndOfLife))
            {
                this.SetToolTipText(AppResources.ObrotroFilesAppName + ": " + AppResources.EndOfLife_NoLongerSupported);
            }
            else if (this.IconState.HasFlag(SFIconState.UserNotLoggedIn))
            {
                this.SetToolTipText(AppResources.ObrotroFilesAppName + ": " + AppResources.ToolTipText_UserNotSignedIn);
            }
            else if (this.IconState.HasFlag(SFIconState.AccountStorageEnforcement))
            {
                this.SetToolTipText(AppResources.ObrotroFilesAppName + ": " + AppResources.AddMoreItems_ToolTip);
            }
            else if (this.IconState.HasFlag(SFIconState.RecoverableErrors) || this.IconState.HasFlag(SFIconState.UnrecoverableErrors))
            {
                this.SetToolTipText(AppResources.ObrotroFilesAppName + ": " + AppResources.ToolTipText_Errors);
            }
            else
            {
                this.SetToolTipText(AppResources.ObrotroFilesAppName);
            }
        }

        private void SetToolTipText(string text)
        {
            // The helper property is written through the dispatcher service; the lambda captures
            // this call's text, so each call queues its own value.
            this.dispatcherService.CheckBeginInvokeOnUI(() => { this.taskbarIconHelper.ToolTipText = text; });
        }

        private void SetIcon(Uri iconUri)
        {
            // The resource is opened on the calling thread; if no stream info comes back, the
            // current icon is kept.
            var resourceStream = Application.GetResourceStream(iconUri);
            if (resourceStream == null)
            {
                return;
            }

            this.dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // The resource stream is disposed inside the same dispatched callback, after the
                // Icon has been built from it.
                using (var myStream = resourceStream.Stream)
                {
                    this.taskbarIconHelper.Icon = new Icon(myStream);
                }
            });
        }

        private void HandleCloseDashboardMessage(CloseDashboardMessage msg)
        {
            this.taskbarIconHelper.ClosePopup();
        }

        private void HandleShowSystemTrayMessage(ShowSystemTrayMessage msg)
        {
            // A null message is ignored instead of showing an empty notification.
            if (msg == null)
            {
                return;
            }

            this.dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                this.notificationManager.ShowNotification(msg.Title, msg.Message, msg.ClickHandler);
            });
        }

        private async Task ExecuteExitCommand()
        {
            try
            {
                // Any exception from ExitApp is caught and dropped, so the async command finishes
                // normally.
                await currentApp.ExitApp();
            }
            catch (Exception)
            {
            }
        }

        private void ExecuteShowSettingsCommand()
        {
            // The menu shows Settings only when logged in, but the command itself also refuses to
            // run for a logged-out user.
            if (!isLoggedIn)
            {
                return;
            }

            WindowManager.Show<SettingsWindow>(() => new SettingsWindow());
        }

        private void ExecuteDoubleClickCommand()
        {
            // For a signed-in user a double-click opens the file explorer; otherwise it starts a
            // login.
            if (isLoggedIn)
            {
                this.MessengerInstance.Send(new OpenFileExplorerMessage());
            }
            else
            {
                this.Login();
            }
        }

        private void ExecuteLeftClickCommand()
        {
            // The analytics event is sent first, and the dashboard opens whether or not the user
            // is logged in.
            AnalyticsService.SendTrackEvent(AnalyticsService.Events.Dashboard.OpenDashboard);

            WindowManager.Show<DashboardWindow>();
        }

        private void ExecuteManageSyncCommand()
        {
            if (!isLoggedIn)
            {
                return;
            }

            // Delegates to the settings view model's command, so this menu entry and the settings
            // screen run the same action.
            this.sfWindowsSettingsViewModel.ManageSyncCommand.Execute();
        }

        private bool CanExecuteManageSyncCommand()
        {
            // Forwards CanExecute, so the Manage Sync entry is enabled exactly when the settings
            // view model's command is.
            return this.sfWindowsSettingsViewModel.ManageSyncCommand.CanExecute();
        }

        private void ExecuteShowHelpCommand()
        {
            WindowManager.Show<HelpWindow>();
        }

        private void ExecuteLoginCommand()
        {
            if (!isLoggedIn)
            {
                this.Login();
            }
        }

        private void UpdateContextMenu()
        {
            // Clears and refills the menu in one dispatched callback. The order is Manage Sync
            // (logged in and sync enabled), then Settings or Login, then Help and Exit; for
            // example, logged in with sync disabled gives Settings, Help, Exit.
            this.DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                this.Actions.Clear();


                if (isLoggedIn)
                {
                    // IsSyncEnabled is read only at rebuild time, so a change shows up after the
                    // next login or logout rebuild.
                    if (featurePermissionService.IsSyncEnabled)
                    {
                        this.Actions.Add(this.GetManageSyncAction());
                    }

                    this.Actions.Add(this.GetSettingsAction());
                }

                else
                {
                    this.Actions.Add(this.GetLoginAction());
                }

                this.Actions.Add(this.GetHelpAction());
                this.Actions.Add(this.GetExitAction());
            });
        }

        private MenuItemActionViewModel GetExitAction()
        {
            return this.GetActionViewModel(AppResources.NotifyIcon_Exit, this.ExitCommand);
        }

        private MenuItemActionViewModel GetHelpAction()
        {
            return this.GetActionViewModel(AppResources.Title_Help, this.ShowHelpCommand);
        }

        private MenuItemActionViewModel GetLoginAction()
        {
            return this.GetActionViewModel(AppResources.Title_Login, this.LoginCommand);
        }

        private MenuItemActionViewModel GetSettingsAction()
        {
            return this.GetActionViewModel(AppResources.NotifyIcon_Settings, this.ShowSettingsCommand);
        }

        private MenuItemActionViewModel GetManageSyncAction()
        {
            return this.GetActionViewModel(AppResources.NotifyIcon_ManageSync, this.ManageSyncCommand);
        }

        private MenuItemActionViewModel GetActionViewModel(string label, ICommand command)
        {
            // Builds a new item on each call, but the command comes from the lazily cached
            // property, so every rebuilt menu shares one command instance.
            return new MenuItemActionViewModel(this.AppService, this.MessengerInstance, this.DispatcherService, this.IdentityService)
            {
                Label = label,
                Command = command
            };
        }

        private void Login()
        {
            // Reached from both the double-click and the Login menu entry.
            currentApp.Login(false);
        }
    }
}
