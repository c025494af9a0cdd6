/*
 * Lets the user copy an existing contact's access onto a folder. LoadAsync loads the folder,
 * copies the chosen contact's access control into the view model and loads the search control, in
 * that order. It then writes a subtitle that names the source user or group and the folder. The
 * search control's adorner is hidden while the create-user overlay is visible.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Dialogs;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    public partial class CloneUserWindow
    {
        private readonly IUIDispatcherService dispatcherService;

        public CloneUserWindow()
        {
            InitializeComponent();
            dispatcherService = ServiceLocator.Current.GetInstance<IUIDispatcherService>();
            Name = "CloseUserWindow";
            CreateUserOverlay.IsVisibleChanged += CreateUserOverlay_IsVisibleChanged;
            // The Done button's caption is set through the dispatcher service rather than
            // directly.
            dispatcherService.CheckBeginInvokeOnUI(() => DoneButton.Content = AppResources.Action_Clone);
        }

        protected override Grid BaseLayoutRoot => LayoutRoot;

        /// <summary>
        /// The adorner is removed when the overlay becomes visible and added back when the overlay
        /// hides.
        /// </summary>
        private void CreateUserOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if ((bool)e.NewValue)
            {
                SearchControl.RemoveAdorner();
            }
            else
            {
                SearchControl.AddAdorner();
            }
        }
        /// <summary>
        /// The folder is loaded before the copy so that SearchControl.Load receives the view model
        /// with the copied access control already in place.
        /// </summary>
        public async Task LoadAsync(SfWindowsItemViewModel folderToManage, AccessControlViewModel contactToClone)
        {
            await LoadAsync(folderToManage);
            ViewModel.CommonAccessControl.CopyAccessControl(contactToClone);
            SearchControl.Load(ViewModel, ItemToManage);

            dispatcherService.CheckBeginInvokeOnUI(() => {
                string userPossessiveName = GetUserPossessiveName(contactToClone);
                SubTitleTextBlock.Text = string.Format(AppResources.CloneUser_Description, userPossessiveName, folderToManage.Folder.Name);
                SubTitleTextBlock.HighlightText = userPossessiveName;
            });
        }

        /// <summary>
        /// Formats the possessive phrase from FullName for a User or from Name for a Group. When
        /// AccessControl is null or the principal is neither type, it returns an empty string, and
        /// the subtitle then has no highlighted text.
        /// </summary>
        public string GetUserPossessiveName(AccessControlViewModel acl)
        {
            string userName = string.Empty;

            if (acl.AccessControl?.Principal is User)
            {
                userName = string.Format(AppResources.CloneUser_Description_UserPossesive, (acl.AccessControl.Principal as User).FullName);
            }
            else if (acl.AccessControl?.Principal is Group)
            {
                userName = string.Format(AppResources.CloneUser_Description_UserPossesive, (acl.AccessControl.Principal as Group).Name);
            }
            return userName;
        }

        /// <summary>
        /// Builds a contact view model whose first argument is a fresh GUID string and shows it in
        /// the overlay; RequireCompanyInfo falls back to false when Preferences is null.
        /// </summary>
        protected override void ExecuteCreateNewUserCommand()
        {
            var newContactViewModel = new ContactViewModel(
                Guid.NewGuid().ToString(),
                ViewModel.AppService,
                Ioc.Messenger,
                Ioc.DispatcherService,
                Ioc.ServiceLocator.GetInstance<IIdentityService>()
            )
            {
                RequireCompanyInfo = ViewModel.Preferences?.RequireCompanyNameWithUserInfo ?? false
            };

            CreateUserOverlay.Load(newContactViewModel);
            CreateUserOverlay.Visibility = Visibility.Visible;
        }
    }
}
