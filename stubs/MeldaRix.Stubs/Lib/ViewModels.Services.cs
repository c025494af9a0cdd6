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
#if MELDARIX_FULL_STUBS
        Task<IEnumerable<MeldaRix.Api.Client.Models.Contact>> GetAllContactsAsync(string contactFilter, int skip, int top);
#endif
    }
}
