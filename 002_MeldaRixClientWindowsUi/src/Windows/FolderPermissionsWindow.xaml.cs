/*
 * Shows and edits the permission entries of one folder item, and pushes changed permissions back
 * through each entry's own commands. The constructor builds the commands and subscribes to
 * connection changes. LoadAsync then hooks the view model, loads the entries and sets the title.
 * Whenever the view model reports a change to AccessControls, handlers are attached to every
 * entry, the search filter is installed, the selection is matched to the new entries and the list
 * is re-sorted. Editing a permission flag marks the entry as changed and enables Save; messenger
 * messages reload the list or close the window. Closing detaches every handler this window
 * attached.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Util.Extensions;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class FolderPermissionsWindow
    {
        /// <summary>
        /// Reads and writes DataContext; the as-cast gives null when DataContext is anything other
        /// than this view model type, which LoadAsync and the add and clone commands check for
        /// before going on.
        /// </summary>
        protected SfWindowsItemViewModel ViewModel
        {
            get { return DataContext as SfWindowsItemViewModel; }
            set { DataContext = value; }
        }

        private bool applyToSubFolders;
        /// <summary>
        /// Setting this re-evaluates Save, because Save is allowed whenever this flag is true, even
        /// if no permission was edited.
        /// </summary>
        public bool ApplyToSubFolders
        {
            get { return applyToSubFolders; }
            set
            {
                applyToSubFolders = value;
                SaveFolderPermissionsCommand.RaiseCanExecuteChanged();
            }
        }

        /// <summary>
        /// Set to true by Acl_PropertyChanged on any permission edit and reset to false after a
        /// reconnect reload; while it is true, Add People and Clone are disabled and Save is
        /// enabled.
        /// </summary>
        public bool HasAnyAccessControlChanged { get; set; }

        public string NoMatchesText { get; private set; }

        /// <summary>
        /// The dark icon is shown while the search field has focus and swapped back on LostFocus.
        /// </summary>
        private readonly DrawingImage searchFocusedImage = SvgImage.FromUri(ImageResources.SearchDark);
        private readonly DrawingImage searchImage = SvgImage.FromUri(ImageResources.Search);

        /// <summary>
        /// Kept as a field so that FolderPermissionsWindow_Closing can unsubscribe from the same
        /// connection service it subscribed to here.
        /// </summary>
        private readonly IAppService appService;

        public FolderPermissionsWindow(SfWindowsItemViewModel itemToManage)
        {
            InitializeComponent();

            Name = "FolderPermissionsWindow";

            RemoveSelectedUsersCommand = new RelayCommand(ExecuteRemoveSelectedUsersCommand, CanExecuteRemoveSelectedUsersCommand);
            RemoveUserCommand = new RelayCommand<SfWindowsAccessControlViewModel>(ExecuteRemoveUserCommand);
            NotifySelectedUsersCommand = new RelayCommand(ExecuteNotifySelectedUsersCommand, CanExecuteNotifySelectedUsersCommand);
            CloneUserCommand = new AsyncRelayCommand(ExecuteCloneUserCommand, CanExecuteCloneUserCommand);
            AddPeopleToFolderCommand = new AsyncRelayCommand(ExecuteAddPeopleToFolderCommand, CanExecuteAddPeopleToFolderCommand);
            SaveFolderPermissionsCommand = new RelayCommand(ExecuteSaveFolderPermissionsCommand, CanExecuteSaveFolderPermissionsCommand);

            appService = ServiceLocator.Current.GetInstance<IAppService>();
            // This subscription keeps the window reachable from the connection service until
            // Closing removes it.
            appService.ConnectionService.ConnectionChanged += ConnectionChanged;

            this.ViewModel = itemToManage;
        }

        protected override void RegisterMessages()
        {
            // Four subscriptions: a deleted entry triggers a reload, a completed update closes the
            // window, custom notification text is sent to the selected users, and a completed add
            // triggers a reload.
            Ioc.Messenger.TryRegisterOnUIThread<AccessControlDeletedMessage>(this, HandleAccessControlDeleteMessage);
            Ioc.Messenger.TryRegisterOnUIThread<UpdateAccessControlCompleteMessage>(this, HandleUpdateAccessControlCompleteMessage);
            Ioc.Messenger.TryRegisterOnUIThread<CustomNotificationTextChangedMessage>(this, HandleCustomNotificationTextChangedMessage);
            Ioc.Messenger.TryRegisterOnUIThread<AddToFolderCompleteMessage>(this, HandleAddToFolderCompleteMessage);
        }

        /// <summary>
        /// Does nothing without a view model. PropertyChanged is hooked before loading, so any
        /// AccessControls change that loading raises already reaches ViewModel_PropertyChanged.
        /// </summary>
        public async Task LoadAsync()
        {
            if (ViewModel == null)
            {
                return;
            }

            ViewModel.PropertyChanged += this.ViewModel_PropertyChanged;
            await ViewModel.LoadAccessControlsAsync();

            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                // Marshalled through the dispatcher because the await above may resume off the UI
                // thread.
                TitleTextBlock.Text = string.Format(AppResources.Title_FolderPermissions, ViewModel.Name);
            });

            // Removing before adding keeps a single CloseWindow handler even if LoadAsync runs
            // more than once.
            ViewModel.CloseWindow -= ViewModel_CloseWindow;
            ViewModel.CloseWindow += ViewModel_CloseWindow;
            ViewModel.IsVisible = true;

            this.SaveFolderPermissionsCommand.RaiseCanExecuteChanged();
            this.CloneUserCommand.RaiseCanExecuteChanged();
            this.RemoveSelectedUsersCommand.RaiseCanExecuteChanged();

            SortAcls();
        }

        /// <summary>
        /// Sorts owners first, then super users, then the super users group, then groups, and
        /// finally by a name key. OrderBy on a negated flag puts true before false, because false
        /// sorts first. Example: an owner, the group "Editors" and a user with LastName "Adams" end
        /// up in that order.
        /// </summary>
        private void SortAcls()
        {
            if (ViewModel?.AccessControls == null)
            {
                return;
            }

            var sortedAccessControls = ViewModel.AccessControls
                .OrderBy(x => !x.IsOwner)
                .ThenBy(x => !x.IsSuperUser)
                .ThenBy(x => !x.IsSuperUsersGroup)
                .ThenBy(x => !(x.AccessControl?.Principal is Group))
                .ThenBy(x =>
                {
                    // The name key for a user is LastName, else FullName, else FirstName, else the
                    // principal Name; non-user principals use Name. A user with only FirstName
                    // "Zoe" sorts under "Zoe".
                    var user = x.AccessControl.Principal as User;
                    if (user != null)
                    {
                        if (!string.IsNullOrEmpty(user.LastName))
                        {
                            return user.LastName;
                        }

                        if (!string.IsNullOrEmpty(user.FullName))
                        {
                            return user.FullName;
                        }

                        if (!string.IsNullOrEmpty(user.FirstName))
                        {
                            return user.FirstName;
                        }
                    }

                    return x.AccessControl.Principal.Name;
                })
                .ToList();

            // The sorted entries replace the contents of the existing collection instead of
            // assigning a new one.
            ViewModel.AccessControls.ReplaceWithRange(sortedAccessControls);
        }

        /// <summary>
        /// Keeps a row when its principal's name or email matches the current search text. A row
        /// whose item, access control or principal is null is hidden, because the null-conditional
        /// chain yields null and null == true is false.
        /// </summary>
        private bool AclFilter(object item)
        {
            if ((item as AccessControlViewModel)?.AccessControl?.Principal?.NameMatches(SearchField.Text) == true)
            {
                return true;
            }
            return (item as AccessControlViewModel)?.AccessControl?.Principal?.EmailMatches(SearchField.Text) == true;
        }

        protected override AnalyticsPage Page
        {
            get { return AnalyticsPage.EditPermissions; }
        }

        protected override Grid BaseLayoutRoot
        {
            get { return LayoutRoot; }
        }

        /// <summary>
        /// Handles connection changes on the UI thread. On reconnect it reloads the entries, clears
        /// the edited flag so earlier edits no longer count, re-enables the window and re-evaluates
        /// all five commands. On disconnect it hides and disables the window and empties the list.
        /// </summary>
        private void ConnectionChanged(object sender, ConnectionChangedEventArgs e)
        {
            DispatcherService.CheckBeginInvokeOnUI(async () =>
            {
                if (e.IsConnected)
                {
                    ViewModel.IsVisible = true;
                    await ViewModel.LoadAccessControlsAsync();
                    HasAnyAccessControlChanged = false;

                    this.IsEnabled = true;
                    this.OfflineMessageTextBlock.Visibility = System.Windows.Visibility.Collapsed;
                    this.AddPeopleToFolderCommand.RaiseCanExecuteChanged();
                    this.SaveFolderPermissionsCommand.RaiseCanExecuteChanged();
                    this.RemoveSelectedUsersCommand.RaiseCanExecuteChanged();
                    this.NotifySelectedUsersCommand.RaiseCanExecuteChanged();
                    this.CloneUserCommand.RaiseCanExecuteChanged();
                }
                else
                {
                    ViewModel.IsVisible = false;
                    // Must run before AccessControls is cleared, because ClearSelection finds
                    // selected rows by walking AccessControls.
                    ClearSelection();
                    this.IsEnabled = false;

                    // The offline text is shown when IsOnline is false or null, not only when it
                    // is false.
                    if (ViewModel.IsOnline != true)
                    {
                        OfflineMessageTextBlock.Visibility = Visibility.Visible;
                    }

                    ViewModel.AccessControls?.Clear();
                }
            });
        }

        /// <summary>
        /// After a reload, SelectedUsers may still hold view models from the previous list. A
        /// selected entry that is still in the list is just marked selected again. Otherwise a new
        /// entry with the same principal Id takes its place, and the old one is dropped whether or
        /// not a match exists. Example: old selection Id 7, and the new list has a new Id 7 entry,
        /// so the old one is removed and the new one is added and selected.
        /// </summary>
        private void SyncSelectedUsersWithAccessControls()
        {
            var usersToBeRemoved = new List<SfWindowsAccessControlViewModel>();
            var matchingAcls = new List<SfWindowsAccessControlViewModel>();

            foreach (var selectedUser in ViewModel.SelectedUsers.OfType<SfWindowsAccessControlViewModel>())
            {
                if (ViewModel.AccessControls.Contains(selectedUser))
                {
                    selectedUser.IsSelected = true;
                    continue;
                }

                // compare the old VM to the new one using the principal ID, if there is a match set it to true
                var existingAcl = ViewModel.AccessControls.OfType<SfWindowsAccessControlViewModel>().FirstOrDefault(x => x.AccessControl?.Principal?.Id == selectedUser.AccessControl?.Principal?.Id);


                if (existingAcl != null)
                {
                    existingAcl.IsSelected = true;
                    matchingAcls.Add(existingAcl);
                }

                usersToBeRemoved.Add(selectedUser);
            }

            // Removals and additions are applied after the loop so SelectedUsers is not changed
            // while it is being enumerated.
            usersToBeRemoved.ForEach(x => ViewModel.SelectedUsers.Remove(x));
            matchingAcls.ForEach(x => ViewModel.SelectedUsers.Add(x));

            // Selection-dependent commands are refreshed only when the selection actually changed.
            if (usersToBeRemoved.Any() || matchingAcls.Any())
            {
                this.SaveFolderPermissionsCommand.RaiseCanExecuteChanged();
                this.RemoveSelectedUsersCommand.RaiseCanExecuteChanged();
                this.NotifySelectedUsersCommand.RaiseCanExecuteChanged();
                this.CloneUserCommand.RaiseCanExecuteChanged();
            }
        }


        internal void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // A new AccessControls collection needs its own per-entry handlers and filter. WPF
            // gives each collection its own default view, so the filter set on the old view does
            // not carry over.
            if (e.PropertyName == "AccessControls" && ViewModel.AccessControls != null)
            {
                foreach (var vm in ViewModel.AccessControls)
                {
                    // remove first to avoid duplicate event handlers if LoadAsync is called more than once
                    vm.PropertyChanged -= Acl_PropertyChanged;
                    vm.PropertyChanged += Acl_PropertyChanged;
                }

                var f = CollectionViewSource.GetDefaultView(UsersList.ItemsSource);
                f.Filter = AclFilter;
                SyncSelectedUsersWithAccessControls();
            }

            // Runs on every view model property change, not only AccessControls.
            SortAcls();
        }

        /// <summary>
        /// Only the seven permission and notification property names count as edits. An editable
        /// entry is auto-selected so Save picks it up. A non-editable entry is only flagged
        /// HasAnyPermissionsChanged, which Save also checks.
        /// </summary>
        private void Acl_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            var vm = (SfWindowsAccessControlViewModel)sender;

            if (e.PropertyName == "CanView" || e.PropertyName == "CanDownload" || e.PropertyName == "CanUpload" ||
                e.PropertyName == "NotifyOnUpload" || e.PropertyName == "NotifyOnDownload" ||
                e.PropertyName == "CanDelete" || e.PropertyName == "CanManagePermissions")
            {
                if (vm.CanEditPermissions)
                {
                    vm.IsSelected = true;
                    ViewModel.SelectedUsers.Add(vm);
                }

                vm.HasAnyPermissionsChanged = true;
                HasAnyAccessControlChanged = true;
                AddPeopleToFolderCommand.RaiseCanExecuteChanged();
                CloneUserCommand.RaiseCanExecuteChanged();
                SaveFolderPermissionsCommand.RaiseCanExecuteChanged();
            }
        }

        private void SelectUserCheckBox_OnChecked(object sender, RoutedEventArgs e)
        {
            // Each row's checkbox carries its access control view model in Tag. Checking or
            // unchecking updates SelectedUsers and re-evaluates the four selection-dependent
            // commands.
            var selectedUser = (SfWindowsAccessControlViewModel)((CheckBox)sender).Tag;
            ViewModel.SelectedUsers.Add(selectedUser);
            SaveFolderPermissionsCommand.RaiseCanExecuteChanged();
            RemoveSelectedUsersCommand.RaiseCanExecuteChanged();
            NotifySelectedUsersCommand.RaiseCanExecuteChanged();
            CloneUserCommand.RaiseCanExecuteChanged();
        }

        private void SelectUserCheckBox_OnUnChecked(object sender, RoutedEventArgs e)
        {
            var selectedUser = (SfWindowsAccessControlViewModel)((CheckBox)sender).Tag;
            ViewModel.SelectedUsers.Remove(selectedUser);
            SaveFolderPermissionsCommand.RaiseCanExecuteChanged();
            RemoveSelectedUsersCommand.RaiseCanExecuteChanged();
            NotifySelectedUsersCommand.RaiseCanExecuteChanged();
            CloneUserCommand.RaiseCanExecuteChanged();
        }

        /// <summary>
        /// Select All skips owners (IsOwner counts only when it has the value true), super users
        /// and the super users group, so those rows stay out of bulk selection.
        /// </summary>
        private void SelectAllUserCheckBox_OnChecked(object sender, RoutedEventArgs args)
        {
            foreach (var vm in ViewModel.AccessControls.OfType<SfWindowsAccessControlViewModel>())
            {
                if ((vm.AccessControl.IsOwner.HasValue && vm.AccessControl.IsOwner.Value) || vm.IsSuperUsersGroup || vm.IsSuperUser)
                {
                    continue;
                }

                vm.IsSelected = true;
                ViewModel.SelectedUsers.Add(vm);
            }
        }

        private void SelectAllUserCheckBox_OnUnchecked(object sender, RoutedEventArgs e)
        {
            ClearSelection();
        }

        private void SearchField_OnTextChanged(object sender, TextChangedEventArgs e)
        {
            // Refresh re-runs AclFilter over every row. Items shows the filtered view, so IsEmpty
            // means no row matches the text.
            CollectionViewSource.GetDefaultView(UsersList.ItemsSource)?.Refresh();

            // display the no matches message when there are no users in the UsersList
            if (UsersList.Items.IsEmpty)
            {
                NoMatchesTextBlock.Text = string.Format(AppResources.Message_NoUserMatches, SearchField.Text);
                EmptyListControl.Visibility = Visibility.Visible;
            }
            else
            {
                EmptyListControl.Visibility = Visibility.Collapsed;
            }
        }

        private void ClearButton_OnClick(object sender, RoutedEventArgs e)
        {
            SearchField.Clear();
            SearchField.Focus();
        }

        private void SearchField_GotFocus(object sender, RoutedEventArgs e)
        {
            SearchButton.Source = searchFocusedImage;
            ClearButton.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Task.Delay(1) yields so that focus can settle on its new target before
        /// ClearButton.IsFocused is read. A click on the clear button therefore does not collapse
        /// it before the click is handled.
        /// </summary>
        private async void SearchField_LostFocus(object sender, RoutedEventArgs e)
        {
            SearchButton.Source = searchImage;

            await Task.Delay(1);

            // only collapse the clear button when the search box is empty
            // the clear button brings focus to the search box so there is no need to collapse the button in this case
            if (ClearButton.IsFocused == false && string.IsNullOrEmpty(SearchField.Text))
            {
                ClearButton.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Only entries found in AccessControls are deselected and removed. A selected view model
        /// no longer in the list stays in SelectedUsers.
        /// </summary>
        private void ClearSelection()
        {
            if (ViewModel.AccessControls != null)
            {
                foreach (var vm in ViewModel.AccessControls.OfType<SfWindowsAccessControlViewModel>())
                {
                    vm.IsSelected = false;
                    ViewModel.SelectedUsers.Remove(vm);
                }
            }
        }

        protected void HandleUpdateAccessControlCompleteMessage(UpdateAccessControlCompleteMessage msg)
        {
            Close();
        }

        /// <summary>
        /// Drops the deleted entry from the selection before the reload, so the selection-dependent
        /// commands do not count it afterwards.
        /// </summary>
        protected async void HandleAccessControlDeleteMessage(AccessControlDeletedMessage msg)
        {
            if (msg?.AccessControl == null)
            {
                return;
            }

            if (ViewModel.SelectedUsers.Contains(msg.AccessControl))
            {
                ViewModel.SelectedUsers.Remove(msg.AccessControl);
            }

            await ViewModel.LoadAccessControlsAsync();
            this.RemoveSelectedUsersCommand.RaiseCanExecuteChanged();
            this.NotifySelectedUsersCommand.RaiseCanExecuteChanged();
            this.CloneUserCommand.RaiseCanExecuteChanged();
        }

        private async void HandleAddToFolderCompleteMessage(AddToFolderCompleteMessage msg)
        {
            await ViewModel.LoadAccessControlsAsync();
        }

        /// <summary>
        /// Copies the text into every selected entry's Message and runs its notify command. The
        /// item is passed as Folder, which is null if the item is not a Folder.
        /// </summary>
        private void HandleCustomNotificationTextChangedMessage(CustomNotificationTextChangedMessage msg)
        {
            var notificationText = msg?.NotificationText;
            foreach (var accessControl in ViewModel.SelectedUsers)
            {
                accessControl.Message = notificationText;
                accessControl.NotifyUsersCommand.Execute(ViewModel.Item as Folder);
            }
        }

        #region RemoveAccessControlActionItem

        public RelayCommand RemoveSelectedUsersCommand { get; set; }

        private bool CanExecuteRemoveSelectedUsersCommand()
        {
            // Remove Selected is enabled while at least one row is selected.
            return ViewModel.SelectedUsers.Count > 0;
        }

        private void ExecuteRemoveSelectedUsersCommand()
        {
            // The confirmation dialog lists the current selection; its OK runs
            // OnRemoveSelectedUsersConfirmation.
            var removeUserConfirmationDialog = new RemoveUserConfirmationDialog(ViewModel.SelectedUsers) { OkCommand = new RelayCommand(OnRemoveSelectedUsersConfirmation), ParentWindow = this };
            removeUserConfirmationDialog.Show();
        }

        private void OnRemoveSelectedUsersConfirmation()
        {
            foreach (var accessControlViewModel in ViewModel.SelectedUsers)
            {
                // ApplyToSubFolders is read at confirmation time, not when the dialog opened, and
                // copied into each entry before its delete command runs.
                accessControlViewModel.Recursive = this.ApplyToSubFolders;
                accessControlViewModel.DeleteAccessControlCommand.Execute();
            }
        }

        public RelayCommand<SfWindowsAccessControlViewModel> RemoveUserCommand { get; set; }

        private void ExecuteRemoveUserCommand(SfWindowsAccessControlViewModel aclVm)
        {
            // Stored in a field because the dialog's OkCommand takes no parameter; a later remove
            // click overwrites it.
            this.userToBeRemoved = aclVm;
            var removeUserConfirmationDialog = new RemoveUserConfirmationDialog(new AccessControlViewModel[] { this.userToBeRemoved }) { OkCommand = new RelayCommand(OnRemoveUserConfirmation), ParentWindow = this };

            removeUserConfirmationDialog.Show();
        }

        private SfWindowsAccessControlViewModel userToBeRemoved;

        private void OnRemoveUserConfirmation()
        {
            userToBeRemoved.Recursive = this.ApplyToSubFolders;
            userToBeRemoved.DeleteAccessControlCommand.Execute();
        }

        #endregion RemoveAccessControlActionItem

        #region NotifySelectedUsersCommand

        public RelayCommand NotifySelectedUsersCommand { get; set; }

        private bool CanExecuteNotifySelectedUsersCommand()
        {
            // All() is true on an empty selection, so the Count check is what disables Notify when
            // nothing is selected.
            return ViewModel.SelectedUsers.Count > 0 &&
                   ViewModel.SelectedUsers.All(i => i.NotifyUsersCommand.CanExecute(ViewModel.Item as Folder));
        }

        private void ExecuteNotifySelectedUsersCommand()
        {
            // Only collects the message text; the notifications themselves go out in
            // HandleCustomNotificationTextChangedMessage when that message arrives.
            var notifyUsersVm = new CustomNotificationTextViewModel(ViewModel.AppService, Ioc.Messenger, Ioc.DispatcherService, Ioc.ServiceLocator.GetInstance<IIdentityService>());
            WindowManager.Show(() => new EditMessageWindow(notifyUsersVm, true));
        }

        #endregion NotifySelectedUsersCommand

        #region AddPeopleToFolderCommand

        public AsyncRelayCommand AddPeopleToFolderCommand { get; set; }

        private bool CanExecuteAddPeopleToFolderCommand()
        {
            // Adding people is blocked while unsaved permission edits exist, as well as when the
            // action service refuses it for this folder.
            return ViewModel.ActionService.AccessControlActions.CanAddToFolder(ViewModel.Folder) && HasAnyAccessControlChanged == false;
        }

        private async Task ExecuteAddPeopleToFolderCommand()
        {
            if (ViewModel == null)
            {
                return;
            }

            // Loads the entries first if they are not loaded yet. The add window's completion
            // arrives as AddToFolderCompleteMessage, which triggers another reload.
            if (ViewModel.IsLoaded == false)
            {
                await ViewModel.LoadAccessControlsAsync();
            }

            await WindowManager.Show(() => new AddPeopleToFolderWindow()).LoadAsync(ViewModel);
        }

        #endregion AddPeopleToFolderCommand

        #region CloneUserCommand

        public AsyncRelayCommand CloneUserCommand { get; set; }

        private bool CanExecuteCloneUserCommand()
        {
            // Clone needs exactly one selected row, no unsaved edits, and permission to add to
            // this folder.
            return ViewModel.ActionService.AccessControlActions.CanAddToFolder(ViewModel.Folder) && ViewModel.SelectedUsers.Count == 1 && HasAnyAccessControlChanged == false;
        }

        private async Task ExecuteCloneUserCommand()
        {
            if (ViewModel == null)
            {
                return;
            }

            if (ViewModel.IsLoaded == false)
            {
                await ViewModel.LoadAccessControlsAsync();
            }

            var selectedUser = ViewModel.SelectedUsers.FirstOrDefault();
            await WindowManager.Show(() => new CloneUserWindow()).LoadAsync(ViewModel, Constraint.NotNull(selectedUser, nameof(selectedUser)));
        }

        #endregion CloneUserCommand

        #region SaveFolderPermissionsCommand

        public RelayCommand SaveFolderPermissionsCommand { get; set; }

        private bool CanExecuteSaveFolderPermissionsCommand()
        {
            // Save is enabled with pending edits, or with ApplyToSubFolders ticked so that
            // unchanged permissions can still be applied to sub-folders.
            return this.HasAnyAccessControlChanged || this.ApplyToSubFolders;
        }

        /// <summary>
        /// Sends an update for each selected row and each non-editable row that was changed, with
        /// Recursive taken from ApplyToSubFolders. The window closes later, when
        /// UpdateAccessControlCompleteMessage arrives.
        /// </summary>
        private void ExecuteSaveFolderPermissionsCommand()
        {
            foreach (var vm in ViewModel.AccessControls.OfType<SfWindowsAccessControlViewModel>())
            {
                if (vm.IsSelected || (!vm.CanEditPermissions && vm.HasAnyPermissionsChanged))
                {
                    vm.Recursive = ApplyToSubFolders;
                    vm.UpdateFolderOptionsCommand.Execute(ViewModel.Item as Folder);
                }
            }
        }

        #endregion SaveFolderPermissionsCommand

        /// <summary>
        /// Undoes every subscription this window made on the connection service, the view model and
        /// each entry, and clears the selection, so none of them call back into the closed window.
        /// </summary>
        private void FolderPermissionsWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            ClearSelection();

            appService.ConnectionService.ConnectionChanged -= ConnectionChanged;
            ViewModel.PropertyChanged -= this.ViewModel_PropertyChanged;
            ViewModel.CloseWindow -= ViewModel_CloseWindow;
            ViewModel.IsVisible = false;

            if (ViewModel.AccessControls != null)
            {
                foreach (var vm in ViewModel.AccessControls)
                {
                    vm.PropertyChanged -= Acl_PropertyChanged;
                }
            }
        }

        /// <summary>
        /// The CloseWindow event may be raised off the UI thread, so Close is marshalled through
        /// the dispatcher.
        /// </summary>
        void ViewModel_CloseWindow(object sender, EventArgs e) =>
            DispatcherService.CheckBeginInvokeOnUI(() =>
            {
                Close();
            });
    }
}
