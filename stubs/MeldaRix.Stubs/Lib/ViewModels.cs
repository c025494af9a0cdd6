// Stand-in for the product's shared view models (MeldaRix.Client.ViewModels), which are not in this repo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MeldaRix.Client.Commands;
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

    /// <summary>
    /// Collects the credentials a connector host asks for: user name and password, or a sign-in
    /// page whose token URL completes the sign-in.
    /// </summary>
    public class UserAuthenticationViewModel : SFViewModelBase
    {
        private string username;
        private string password;

        public UserAuthenticationViewModel(IAppService appService, IMessenger messenger, object dispatcherService, IIdentityService identityService)
            : base(appService, messenger, dispatcherService, identityService)
        {
            AddCredentialsCommand = new RelayCommand(AddCredentials, () => !string.IsNullOrWhiteSpace(Username) && !string.IsNullOrEmpty(Password));
        }

        public event EventHandler<EventArgs> AuthenticationFinished;

        public Uri HostUri { get; private set; }

        public IReadOnlyList<AuthenticationHeader> Headers { get; private set; } = new List<AuthenticationHeader>();

        public bool RequireFormsAuth { get; private set; }

        public Uri FormsAuthUrl { get; private set; }

        public Uri FormsTokenUrl { get; private set; }

        /// <summary>
        /// The credentials given last; null until a sign-in completed.
        /// </summary>
        public NetworkCredential Credentials { get; private set; }

        public string FormsToken { get; private set; }

        public RelayCommand AddCredentialsCommand { get; }

        public string Username
        {
            get => username;
            set
            {
                if (Set(ref username, value))
                {
                    AddCredentialsCommand.RaiseCanExecuteChanged();
                }
            }
        }

        public string Password
        {
            get => password;
            set
            {
                if (Set(ref password, value))
                {
                    AddCredentialsCommand.RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Reads the host's authentication headers. A "Forms" header names the sign-in page
        /// ("login_url") and the token URL ("token_url"), relative to the host or absolute.
        /// </summary>
        public void Load(Uri hostUri, IEnumerable<AuthenticationHeader> headers)
        {
            HostUri = hostUri;
            Headers = (headers ?? Enumerable.Empty<AuthenticationHeader>()).ToList();
            Credentials = null;
            FormsToken = null;
            Username = null;
            Password = null;

            var forms = Headers.FirstOrDefault(h => string.Equals(h.Scheme, "Forms", StringComparison.OrdinalIgnoreCase));
            FormsAuthUrl = Resolve(hostUri, forms?.GetParameter("login_url"));
            FormsTokenUrl = Resolve(hostUri, forms?.GetParameter("token_url"));
            RequireFormsAuth = FormsAuthUrl != null && FormsTokenUrl != null;
        }

        /// <summary>
        /// Completes a forms sign-in from the token in the URI's query or fragment.
        /// </summary>
        public Task<FormsAuthResult> TryCompleteFormsAuthenticationAsync(Uri tokenUri)
        {
            var values = ParseQuery(tokenUri?.Query).Concat(ParseQuery(tokenUri?.Fragment))
                .GroupBy(p => p.Key, StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First().Value, StringComparer.OrdinalIgnoreCase);

            values.TryGetValue("token", out var token);
            if (string.IsNullOrEmpty(token))
            {
                values.TryGetValue("access_token", out token);
            }

            if (string.IsNullOrEmpty(token))
            {
                return Task.FromResult(new FormsAuthResult(FormsAuthStatus.Failed));
            }

            values.TryGetValue("username", out var tokenUser);
            var localUser = IdentityService?.LocalUser?.Username;
            if (!string.IsNullOrEmpty(tokenUser) && !string.IsNullOrEmpty(localUser)
                && !string.Equals(tokenUser, localUser, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(new FormsAuthResult(FormsAuthStatus.UsernameConflictsWithLocal));
            }

            if (!string.IsNullOrEmpty(tokenUser) && Credentials != null
                && !string.Equals(tokenUser, Credentials.UserName, StringComparison.OrdinalIgnoreCase))
            {
                return Task.FromResult(new FormsAuthResult(FormsAuthStatus.UsernameConflictsWithSession));
            }

            FormsToken = token;
            Credentials = new NetworkCredential(tokenUser ?? "", token);
            return Task.FromResult(new FormsAuthResult(FormsAuthStatus.Success));
        }

        /// <summary>
        /// Drops what was typed; no sign-in is recorded.
        /// </summary>
        public void Cancel()
        {
            Password = null;
            FormsToken = null;
        }

        private void AddCredentials()
        {
            Credentials = new NetworkCredential(Username.Trim(), Password);
            Password = null;
            AuthenticationFinished?.Invoke(this, EventArgs.Empty);
        }

        private static Uri Resolve(Uri host, string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return null;
            }

            if (Uri.TryCreate(value, UriKind.Absolute, out var absolute))
            {
                return absolute;
            }

            return host != null && Uri.TryCreate(host, value, out var relative) ? relative : null;
        }

        private static IEnumerable<KeyValuePair<string, string>> ParseQuery(string part)
        {
            if (string.IsNullOrEmpty(part))
            {
                yield break;
            }

            foreach (var pair in part.TrimStart('?', '#').Split(new[] { '&' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var i = pair.IndexOf('=');
                var key = Uri.UnescapeDataString(i < 0 ? pair : pair.Substring(0, i));
                var value = i < 0 ? "" : Uri.UnescapeDataString(pair.Substring(i + 1).Replace('+', ' '));
                yield return new KeyValuePair<string, string>(key, value);
            }
        }
    }

    /// <summary>
    /// One authentication challenge of a host: a scheme ("Basic", "Forms", ...) and its parameters.
    /// </summary>
    public class AuthenticationHeader
    {
        public AuthenticationHeader(string scheme, IDictionary<string, string> parameters = null)
        {
            Scheme = scheme;
            Parameters = new Dictionary<string, string>(parameters ?? new Dictionary<string, string>(), StringComparer.OrdinalIgnoreCase);
        }

        public string Scheme { get; }

        public IDictionary<string, string> Parameters { get; }

        public string GetParameter(string name) => Parameters.TryGetValue(name, out var value) ? value : null;
    }

    public enum FormsAuthStatus
    {
        Failed,
        Success,
        UsernameConflictsWithLocal,
        UsernameConflictsWithSession,
    }

    public class FormsAuthResult
    {
        public FormsAuthResult(FormsAuthStatus status)
        {
            Status = status;
        }

        public FormsAuthStatus Status { get; }
    }

    /// <summary>
    /// Which address book a contact list is read from.
    /// </summary>
    public enum AddressListType
    {
        Personal,
        Shared,
        Group,
        AllWithGroup,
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
}
