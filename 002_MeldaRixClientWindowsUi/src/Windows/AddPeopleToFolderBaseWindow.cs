/*
 * Base window for adding people to a single folder's access list, with subclasses supplying the
 * create-new-user action. The constructor binds the window to the AddToFolder view model from the
 * service locator and builds the commands. LoadAsync must then run with a folder: it loads the
 * view model, subscribes to its property changes and the common access control's changes, and
 * loads that folder's access controls. Messenger messages add selected contacts, update the
 * notification text, or close the window when adding completes. OnClosed removes those
 * subscriptions, clears every contact's flags and closes any open address book window, since the
 * view model is not created per window.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Commands;
using MeldaRix.Client.Core.Messages;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.ViewModels.Messages;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public abstract class AddPeopleToFolderBaseWindow : BaseWindow
    {
        /// <summary>
        /// Holds the last custom notification text received, even while NotifyUser is off, so it
        /// can be shown again when NotifyUser is switched back on.
        /// </summary>
        private string notificationMessage;

        /// <summary>
        /// The view model lives in DataContext; the getter returns null if DataContext holds
        /// anything else, including in design mode where it is never set.
        /// </summary>
        public AddToFolderViewModel ViewModel
        {
            get { return DataContext as AddToFolderViewModel; }
            set { DataContext = value; }
        }

        public SfWindowsItemViewModel ItemToManage { get; set; }

        protected AddPeopleToFolderBaseWindow()
            : base()
        {
            // In the designer no services are resolved, so ViewModel and the commands stay null;
            // OnClosed and CanExecuteAddCommand check for this.
            if (IsInDesignMode)
            {
                return;
            }
            ViewModel = Ioc.ViewModelService.AddToFolder;
            ViewModel.IsLoaded = false;
            AddCommand = new RelayCommand(ExecuteAddCommand, CanExecuteAddCommand);
            NotifyUsersCommand = new RelayCommand(ExecuteNotifyUsersCommand, CanExecuteNotifyUsersCommand);
            CreateNewUserCommand = new RelayCommand(ExecuteCreateNewUserCommand);
            RemoveContactCommand = new RelayCommand<ContactViewModel>(ExecuteRemoveContactCommand);
        }

        protected override void OnClosed(EventArgs e)
        {
            base.OnClosed(e);
            // Returns early when the constructor skipped setup in design mode and there is nothing
            // to detach.
            if( ViewModel == null )
                return;
            ViewModel.PropertyChanged -= ViewModel_PropertyChanged;
            ViewModel.IsVisible = false;

            // Loops over an array copy rather than the live collection while each contact's flags
            // are reset.
            foreach (var contact in ViewModel.Contacts.ToArray())
            {
                contact.IsSelected = false;
                contact.IsAdded = false;
            }
            if( ViewModel.CommonAccessControl != null )
                ViewModel.CommonAccessControl.PropertyChanged -= CommonAccessControl_PropertyChanged;
            WindowManager.GetExisting<AddressBookWindow>()?.Close();
        }

        protected override void RegisterMessages()
        {
            Ioc.Messenger.TryRegisterOnUIThread<ContactSelectedMessage>(this, HandleContactSelectedMessage);
            Ioc.Messenger.TryRegisterOnUIThread<CustomNotificationTextChangedMessage>(this, HandleCustomNotificationTextChangedMessage);
            Ioc.Messenger.TryRegisterOnUIThread<AddToFolderCompleteMessage>(this, HandleAddToFolderCompleteMessage);
        }

        /// <summary>
        /// Precondition: after ViewModel.LoadAsync, CommonAccessControl must be non-null, or the
        /// subscription below throws.
        /// </summary>
        public async Task LoadAsync(SfWindowsItemViewModel folderToManage)
        {
            await ViewModel.LoadAsync(folderToManage.Folder, ShareActionType.Link);
            // IsLoaded is forced back to false until the access controls and target items are in
            // place, then set true at the end.
            ViewModel.IsLoaded = false;
            ViewModel.IsVisible = true;
            ViewModel.PropertyChanged += ViewModel_PropertyChanged;
            ViewModel.CommonAccessControl.PropertyChanged += CommonAccessControl_PropertyChanged;

            await folderToManage.LoadAccessControlsAsync();
            ItemToManage = folderToManage;
            // Replaces any previous targets so this folder is the only item the add operates on.
            ViewModel.Items.Clear();
            ViewModel.Items.Add(folderToManage.Folder);
            
            // Notify availability depends on CommonAccessControl, which exists only once the view
            // model has loaded.
            NotifyUsersCommand.RaiseCanExecuteChanged();
            ViewModel.IsLoaded = true;
        }

        private void ViewModel_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // AddCommand's CanExecute reads IsOnline, so the UI must re-query it whenever that
            // property changes.
            if( e.PropertyName == "IsOnline" )
                AddCommand.RaiseCanExecuteChanged();
        }

        private void CommonAccessControl_PropertyChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            // Example: with stored text "Hi", turning NotifyUser off sets Message to null, and
            // turning it on sets Message back to "Hi".
            if( e.PropertyName == "NotifyUser" )
            {
                NotifyUsersCommand.RaiseCanExecuteChanged();
                ViewModel.Message = ViewModel.CommonAccessControl.NotifyUser ? notificationMessage : null;
            }
        }
        
        protected override AnalyticsPage Page
        {
            get
            {
                return AnalyticsPage.AddUser;
            }
        }

        private void HandleContactSelectedMessage(ContactSelectedMessage msg)
        {
            // Only selection messages add contacts; deselections and null messages or view models
            // are ignored here.
            if (msg?.ViewModel?.IsSelected == true)
            {
                ViewModel.AddContact(msg.ViewModel);
                AddCommand.RaiseCanExecuteChanged();
            }
        }

        private void HandleCustomNotificationTextChangedMessage(CustomNotificationTextChangedMessage msg)
        {
            // A null message clears the stored text; Message changes only while NotifyUser is on.
            notificationMessage = msg?.NotificationText;
            if( ViewModel.CommonAccessControl.NotifyUser )
                ViewModel.Message = notificationMessage;
        }

        private void HandleAddToFolderCompleteMessage(AddToFolderCompleteMessage msg)
        {
            // Closes through the base CloseCommand instead of calling Close directly.
            CloseCommand.Execute(null);
        }

        public RelayCommand<ContactViewModel> RemoveContactCommand { get; set; }

        /// <summary>
        /// Clears both flags so the removed contact no longer shows as chosen elsewhere, then
        /// re-evaluates AddCommand.
        /// </summary>
        private void ExecuteRemoveContactCommand(ContactViewModel contactViewModel)
        {
            if (contactViewModel != null)
            {
                ViewModel.Contacts.Remove(contactViewModel);
                contactViewModel.IsSelected = false;
                contactViewModel.IsAdded = false;
                AddCommand.RaiseCanExecuteChanged(); 
            }
        }

        #region Commands

        public RelayCommand AddCommand { get; set; }

        /// <summary>
        /// IsOnline must be exactly true, and the view model's own add command must also allow
        /// execution.
        /// </summary>
        private bool CanExecuteAddCommand()
        {
            if (ViewModel == null)
                return false;
            return ViewModel.IsOnline == true && ViewModel.AddToFolderCommand.CanExecute();
        }

        private void ExecuteAddCommand()
        {
            ViewModel.AddToFolderCommand.Execute();
        }

        public RelayCommand NotifyUsersCommand { get; set; }

        /// <summary>
        /// Enabled only while the common access control exists and NotifyUser is set.
        /// </summary>
        private bool CanExecuteNotifyUsersCommand()
        {
            if( ViewModel?.CommonAccessControl == null )
                return false;
            return ViewModel.CommonAccessControl.NotifyUser;
        }

        /// <summary>
        /// Opens the message editor on a new view model prefilled with the current notification
        /// text.
        /// </summary>
        private void ExecuteNotifyUsersCommand()
        {
            var dialogService = Ioc.ServiceLocator.GetInstance<IIdentityService>();
            var notifyUsersVm = new CustomNotificationTextViewModel(ViewModel.AppService, Ioc.Messenger, Ioc.DispatcherService, dialogService)
                {
                    NotificationText = notificationMessage
                };
            WindowManager.Show(() => new EditMessageWindow(notifyUsersVm, false), false, null);
        }

        public RelayCommand CreateNewUserCommand { get; set; }
        #endregion
        /// <summary>
        /// Each concrete window decides how a new user is created.
        /// </summary>
        protected abstract void ExecuteCreateNewUserCommand();
    }
}
