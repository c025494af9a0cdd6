/*
 * Concrete add-people window built on the base class. Each overlay's visibility changes toggle the
 * search control's adorner. The extended LoadAsync feeds the search control, sets the title and
 * closes the window once the folder raises CloseWindow. Creating a user shows an overlay holding a
 * fresh contact.
 */
using System;
using System.Windows.Controls;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Ui.Controls;
using MeldaRix.Client.Windows.Ui.Resources;
using MeldaRix.Client.Windows.Ui.ViewModels;
using MeldaRix.Client.Windows.Ui.Windows;
using System.ComponentModel;
using System.Threading.Tasks;
using MeldaRix.Client.Services;
using System.Windows;

namespace MeldaRix.Client.Windows.Ui.Windows
{
    /// <summary>
    /// Interaction logic for AddPeopleToFolderWindow.xaml
    /// </summary>
    public partial class AddPeopleToFolderWindow : AddPeopleToFolderBaseWindow
    {
        public AddPeopleToFolderWindow()
        {
            InitializeComponent();
            Name = "AddPeopleToFolderWindow";
            CreateUserOverlay.IsVisibleChanged += CreateUserOverlay_IsVisibleChanged;
            NetworkUnavailableOverlay.IsVisibleChanged += NetworkUnavailableOverlay_IsVisibleChanged;
        }

        protected override Grid BaseLayoutRoot
        {
            get { return LayoutRoot; }
        }

        private void NetworkUnavailableOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // The adorner is added when this overlay becomes hidden and removed when it becomes
            // visible.
            UpdateAdornerState(!(bool)e.NewValue);
        }

        private void CreateUserOverlay_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            UpdateAdornerState(!(bool)e.NewValue);
        }

        private void UpdateAdornerState(bool show)
        {
            if (show)
                SearchControl.AddAdorner();
            else
                SearchControl.RemoveAdorner();
        }
        #region Commands

        /// <summary>
        /// Declared with new, so this version runs only when called through an
        /// AddPeopleToFolderWindow reference; a base-typed reference runs the base LoadAsync alone.
        /// </summary>
        public new async Task LoadAsync(SfWindowsItemViewModel folderToManage)
        {
            await base.LoadAsync(folderToManage);
            // Marks the view model unloaded again while the search control loads, then sets it
            // true at the end.
            ViewModel.IsLoaded = false;
            SearchControl.Load(ViewModel, ItemToManage);
            DispatcherService.CheckBeginInvokeOnUI(() => TitleTextBlock.Text = string.Format(AppResources.Title_AddPeopleTo, folderToManage.DisplayName));
            // Declared as null first so the lambda can refer to itself and unsubscribe after its
            // first call, making it a one-shot handler.
            EventHandler closeWindowHandler = null;
            closeWindowHandler = (sender, args) =>
            {
                ItemVm_CloseWindow(sender, args);
                folderToManage.CloseWindow -= closeWindowHandler;
            };
            folderToManage.CloseWindow += closeWindowHandler;
            ViewModel.IsLoaded = true;
        }


        protected override void ExecuteCreateNewUserCommand()
        {
            // The new contact gets a random GUID as its id; RequireCompanyInfo falls back to false
            // when Preferences is null.
            var user = new ContactViewModel(Guid.NewGuid().ToString(), ViewModel.AppService, Ioc.Messenger,
                Ioc.DispatcherService, Ioc.ServiceLocator.GetInstance<IIdentityService>())
                {
                    RequireCompanyInfo = ViewModel.Preferences?.RequireCompanyNameWithUserInfo ?? false
                };
            CreateUserOverlay.Load(user);
            CreateUserOverlay.Visibility = Visibility.Visible;
        }
        #endregion



        private void ItemVm_CloseWindow(object sender, EventArgs e)
        {
            // Closing is posted through the dispatcher, so a CloseWindow event raised off the UI
            // thread can still close the window.
            DispatcherService.CheckBeginInvokeOnUI(() => Close());
        }

    }
}
