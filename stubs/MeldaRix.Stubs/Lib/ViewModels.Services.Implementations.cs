// Stand-in for the product's contact service (MeldaRix.Client.ViewModels.Services), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.ViewModels.Services
{
    /// <summary>
    /// The account's contacts, taken from the people the API store knows: the signed-in user, the
    /// owners and creators of its items, the principals of the items' access controls and the
    /// creators and recipients of its shares. Employees make the shared (company) address book,
    /// everyone else (the contacts the user added too) the personal one; groups found in access
    /// controls make the group list.
    /// </summary>
    public class ContactService : IContactService
    {
        private readonly IMeldaRixClient meldaRixClient;
        private readonly IAppService appService;
        private readonly IMessenger messenger;
        private readonly MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService;
        private readonly IIdentityService identityService;

        public ContactService(IMeldaRixClient meldaRixClient, IAppService appService, IMessenger messenger, MeldaRix.Client.Core.Services.IUIDispatcherService dispatcherService, IIdentityService identityService)
        {
            this.meldaRixClient = meldaRixClient ?? throw new ArgumentNullException(nameof(meldaRixClient));
            this.appService = appService;
            this.messenger = messenger;
            this.dispatcherService = dispatcherService;
            this.identityService = identityService;
        }

        public Task<IEnumerable<ContactViewModel>> GetAllContactsAsync(string contactFilter, int skip = 0, int top = 50)
        {
            // The store is in memory, so the list is made on the caller's thread, where its view
            // models are used.
            var people = KnownPrincipals().Where(p => p is User || p is Contact);
            IEnumerable<ContactViewModel> contacts = Filter(people, contactFilter)
                .Skip(Math.Max(0, skip))
                .Take(top > 0 ? top : int.MaxValue)
                .Select(ToViewModel)
                .ToList();
            return Task.FromResult(contacts);
        }

        public Task<IEnumerable<ContactViewModel>> GetMeldaRixContactsAsync(AddressListType addressListType, string filter)
        {
            var principals = KnownPrincipals();
            IEnumerable<Principal> list;
            switch (addressListType)
            {
                case AddressListType.Personal:
                    list = principals.Where(p => p is User u ? u.IsEmployee != true : p is Contact c && !c.IsDistributionGroup());
                    break;
                case AddressListType.Shared:
                    list = principals.OfType<User>().Where(u => u.IsEmployee == true);
                    break;
                case AddressListType.Group:
                    list = principals.Where(p => p is Group || (p is Contact c && c.IsDistributionGroup()));
                    break;
                default:
                    list = principals;
                    break;
            }

            IEnumerable<ContactViewModel> contacts = Filter(list, filter).Select(ToViewModel).ToList();
            return Task.FromResult(contacts);
        }

        /// <summary>
        /// Every person and group the store knows, once each, by id (or e-mail when there is no id).
        /// </summary>
        private List<Principal> KnownPrincipals()
        {
            var found = new Dictionary<string, Principal>(StringComparer.OrdinalIgnoreCase);
            var store = (meldaRixClient as InternalMeldaRixClient)?.Store;

            void Add(Principal principal)
            {
                var key = principal?.Id ?? principal?.Email;
                if (key == null || found.ContainsKey(key))
                {
                    return;
                }

                // The store's own record of a user is the one kept up to date.
                if (principal is User && principal.Id != null && store != null)
                {
                    try
                    {
                        principal = store.GetUser(principal.Id);
                    }
                    catch (MeldaRix.Api.Client.Exceptions.ODataException)
                    {
                    }
                }

                found[key] = principal;
            }

            Add(store?.CurrentUser ?? identityService?.AppUser);
            if (store == null)
            {
                return found.Values.ToList();
            }

            var pending = new Stack<Item>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var root = store.FindItem("top");
            if (root != null)
            {
                pending.Push(root);
            }

            while (pending.Count > 0)
            {
                var item = pending.Pop();
                if (item?.Id == null || !seen.Add(item.Id))
                {
                    continue;
                }

                Add(item.Owner);
                Add(item.Creator);
                if (item.url != null)
                {
                    foreach (var accessControl in store.AccessControlsOf(item.url))
                    {
                        Add(accessControl.Principal);
                    }
                }

                if (item is Folder folder && folder.Children != null)
                {
                    foreach (var child in folder.Children.ToList())
                    {
                        pending.Push(child);
                    }
                }
            }

            foreach (var share in store.Shares())
            {
                Add(share.Creator);
                foreach (var accessControl in share.AccessControlList ?? new List<AccessControl>())
                {
                    Add(accessControl.Principal);
                }
            }

            return found.Values.ToList();
        }

        /// <summary>
        /// The principals whose name, e-mail or user name contains the filter, sorted by name.
        /// </summary>
        private static IEnumerable<Principal> Filter(IEnumerable<Principal> principals, string filter)
        {
            var text = filter?.Trim();
            return principals
                .Where(p => string.IsNullOrEmpty(text) || Matches(p, text))
                .OrderBy(DisplayName, StringComparer.CurrentCultureIgnoreCase);
        }

        private static bool Matches(Principal principal, string text)
        {
            var fields = new List<string> { principal.Name, principal.Email, principal.Username };
            if (principal is User user)
            {
                fields.Add(user.FirstName);
                fields.Add(user.LastName);
                fields.Add(user.FullName);
                fields.Add(user.Company);
            }
            else if (principal is Contact contact)
            {
                fields.Add(contact.FirstName);
                fields.Add(contact.LastName);
                fields.Add(contact.Company);
            }

            return fields.Any(f => f != null && f.IndexOf(text, StringComparison.CurrentCultureIgnoreCase) >= 0);
        }

        private static string DisplayName(Principal principal)
        {
            return (principal as User)?.FullName ?? principal.Name ?? principal.Email ?? principal.Id ?? string.Empty;
        }

        private ContactViewModel ToViewModel(Principal principal)
        {
            var contact = principal as Contact ?? new Contact
            {
                Id = principal.Id,
                url = principal.url,
                Name = principal.Name,
                Email = principal.Email,
                Username = principal.Username,
                Domain = principal.Domain,
            };
            if (principal is User user)
            {
                contact.FirstName = user.FirstName;
                contact.LastName = user.LastName;
                contact.Company = user.Company;
                contact.IsConfirmed = user.IsConfirmed;
                contact.Name = contact.Name ?? user.FullName;
            }
            else if (principal is Group group)
            {
                contact.Type = ItemModelExtensions.DistributionGroupType;
                contact.Count = group.Contacts?.Count();
            }

            return new ContactViewModel(principal.Id ?? principal.Email, appService, messenger, dispatcherService, identityService) { Contact = contact };
        }
    }
}
