// Stand-in for the product's view-model services (MeldaRix.Client.ViewModels.Services), which are not in this repo.
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.ViewModels.Services
{
    /// <summary>
    /// Looks up the account's contacts (address book).
    /// </summary>
    public interface IContactService
    {
        Task<IEnumerable<ContactViewModel>> GetAllContactsAsync(string contactFilter, int skip = 0, int top = 50);

        /// <summary>
        /// The contacts of one address book whose name or e-mail contains the filter.
        /// </summary>
        Task<IEnumerable<ContactViewModel>> GetMeldaRixContactsAsync(AddressListType addressListType, string filter);
    }

    /// <summary>
    /// An item whose note (description) can be shown and edited.
    /// </summary>
    public interface INoteProvider
    {
        MeldaRix.Api.Client.Models.Item Item { get; }

        string Description { get; set; }

        MeldaRix.Client.Commands.RelayCommand EditDescriptionCommand { get; }

        Task LoadAsync();
    }
}
