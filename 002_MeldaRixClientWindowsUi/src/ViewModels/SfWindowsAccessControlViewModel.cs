/*
 * Extends an access-control entry with a selection flag and a permissions-changed flag, both of
 * which notify only on an actual change. It also decides whether this entry's permissions may be
 * edited: they may not be edited for the current user, the owner, the super-users group or a super
 * user.
 */
using AutoNotifier;
using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;

namespace MeldaRix.Client.Windows.Ui.ViewModels
{
    public class SfWindowsAccessControlViewModel : AccessControlViewModel
    {
        private bool isSelected;
        private bool hasAnyPermissionsChanged;

        public SfWindowsAccessControlViewModel([ServiceKey] string key,
         IAppService appService,
         IMessenger messenger,
         IViewModelService vmService,
         IUIDispatcherService dispatcherService,
         IIdentityService identityService)
            : base(key, appService, messenger, vmService, dispatcherService, identityService)
        {
        }

        public bool IsSelected
        {
            get { return this.isSelected; }
            set
            {
                if (this.isSelected != value)
                {
                    this.isSelected = value;
                    this.OnPropertyChanged(nameof(IsSelected));
                }
            }
        }

        /// <summary>
        /// All four flags must be false. For example, an entry with IsOwner true gives false here
        /// even if the other three flags are false.
        /// </summary>
        public bool CanEditPermissions =>   !IsCurrentUser && !IsOwner && !IsSuperUsersGroup && !IsSuperUser;

        /// <summary>
        /// Nothing in this class sets this flag; it only stores the value and raises
        /// PropertyChanged when the value changes.
        /// </summary>
        public bool HasAnyPermissionsChanged
        {
            get { return this.hasAnyPermissionsChanged; }
            set
            {
                if (this.hasAnyPermissionsChanged != value)
                {
                    this.hasAnyPermissionsChanged = value;
                    this.OnPropertyChanged(nameof(HasAnyPermissionsChanged));
                }
            }
        }

        /// <summary>
        /// The null-conditionals change the result. If the contact is missing and AppUser is also
        /// null, both sides are null and the result is true, which disables editing. If the contact
        /// is missing but AppUser has an Id, null is compared with that Id and the result is false.
        /// </summary>
        public bool IsCurrentUser => ContactViewModel?.Contact?.Id == IdentityService.AppUser?.Id;

    }
}
