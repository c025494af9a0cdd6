// Stand-in for the product's shared view models (MeldaRix.Client.ViewModels), which are not in this repo.
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Services;
using MeldaRix.Client.Services.Capabilities;
using MeldaRix.Client.Sync.Services;
using MeldaRix.Client.ViewModels.Services;

namespace MeldaRix.Client.ViewModels
{
    /// <summary>
    /// A view model registered under a key in the view-model service.
    /// </summary>
    public abstract class KeyedViewModelBase : SFViewModelBase
    {
        protected KeyedViewModelBase(string key, IAppService appService, IMessenger messenger, object dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            Key = key;
        }

        public string Key { get; }
    }

    public class ContactViewModel : KeyedViewModelBase
    {
        private string firstName;
        private string lastName;
        private string email;
        private string company;
        private bool requireCompanyInfo;

        public ContactViewModel(string key, IAppService appService, IMessenger messenger, object dispatcherService, IIdentityService identityService)
            : base(key, appService, messenger, dispatcherService, identityService)
        {
        }

        public string FirstName
        {
            get => firstName;
            set => Set(ref firstName, value);
        }

        public string LastName
        {
            get => lastName;
            set => Set(ref lastName, value);
        }

        public string Email
        {
            get => email;
            set => Set(ref email, value);
        }

        public string Company
        {
            get => company;
            set => Set(ref company, value);
        }

        public bool RequireCompanyInfo
        {
            get => requireCompanyInfo;
            set => Set(ref requireCompanyInfo, value);
        }

        public string FullName => string.Join(" ", new[] { FirstName, LastName }).Trim();
    }

    public class AccessControlViewModel : KeyedViewModelBase
    {
        public AccessControlViewModel(string key, IAppService appService, IMessenger messenger, IViewModelService vmService, object dispatcherService, IIdentityService identityService)
            : base(key, appService, messenger, dispatcherService, identityService)
        {
            ViewModelService = vmService;
        }

        protected IViewModelService ViewModelService { get; }
    }

    public class AddressBookViewModel : SFViewModelBase
    {
        public AddressBookViewModel(IAppService appService, IMessenger messenger, IContactService contactService, IViewModelService vmService, object dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            ContactService = contactService;
            ViewModelService = vmService;
        }

        protected IContactService ContactService { get; }

        protected IViewModelService ViewModelService { get; }
    }

    public class SettingsViewModel : SFViewModelBase
    {
        public SettingsViewModel(IAppService appService, IMessenger messenger, ICredentialStorageProvider credentialStorage, ILocalUserService localUserService, object dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            CredentialStorage = credentialStorage;
            LocalUserService = localUserService;
        }

        protected ICredentialStorageProvider CredentialStorage { get; }

        protected ILocalUserService LocalUserService { get; }
    }

    public class CheckInCheckOutViewModel : SFViewModelBase
    {
        public CheckInCheckOutViewModel(IAppService appService, IMessenger messenger, object dispatcherService, ICapabilityService capabilityService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            CapabilityService = capabilityService;
        }

        protected ICapabilityService CapabilityService { get; }
    }

    public class WorkflowsViewModel : SFViewModelBase
    {
        private bool isLoaded;

        public WorkflowsViewModel(IAppService appService, IMessenger messenger, IViewModelService vmService, object dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            ViewModelService = vmService;
        }

        protected IViewModelService ViewModelService { get; }

        public bool IsLoaded
        {
            get => isLoaded;
            private set => Set(ref isLoaded, value);
        }

        public Task LoadAsync()
        {
            IsLoaded = true;
            return Task.CompletedTask;
        }
    }

    public class UserAuthenticationViewModel : SFViewModelBase
    {
        public UserAuthenticationViewModel(IAppService appService, IMessenger messenger, object dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }
    }

    public class AddToFolderViewModel : SFViewModelBase
    {
        public AddToFolderViewModel(IAppService appService, IMessenger messenger, object dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }
    }

    public class ShareBaseViewModel : SFViewModelBase
    {
        public ShareBaseViewModel(IAppService appService, IMessenger messenger, object dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }
    }

    public class WorkflowOptionsViewModel : SFViewModelBase
    {
        public WorkflowOptionsViewModel(IAppService appService, IMessenger messenger, object dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
        }
    }

#if MELDARIX_FULL_STUBS
    public class ItemVersionViewModel : CheckInCheckOutViewModel
    {
        public ItemVersionViewModel(IAppService appService, IMessenger messenger, object dispatcherService, ICapabilityService capabilityService, IIdentityService identityService, MeldaRix.Api.Client.Models.File version)
            : base(appService, messenger, dispatcherService, capabilityService, identityService)
        {
            Version = version;
        }

        public MeldaRix.Api.Client.Models.File Version { get; }
    }

    public class OakwoodItemVersionViewModel : SFViewModelBase
    {
        public OakwoodItemVersionViewModel(IAppService appService, IMessenger messenger, object dispatcherService, MeldaRix.Api.Client.Models.File version)
            : base(appService, messenger, dispatcherService, null)
        {
            Version = version;
        }

        public MeldaRix.Api.Client.Models.File Version { get; }
    }
#endif
}
