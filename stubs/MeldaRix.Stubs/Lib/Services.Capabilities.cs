// Stand-in for the product's capability services (MeldaRix.Client.Services.Capabilities), which are not in this repo.
using System.Threading.Tasks;

namespace MeldaRix.Client.Services.Capabilities
{
    /// <summary>
    /// What the account or an item allows.
    /// </summary>
    public interface IItemCapabilities
    {
        bool SupportsGetSendLink();

        bool SupportsSharingSend();
    }

    public interface ICapabilityService
    {
        Task<IItemCapabilities> GetAccountCapabilities(bool refresh);

        Task<IItemCapabilities> GetCapabilitiesAsync(MeldaRix.Api.Client.Models.Item item, bool removable = true);

        System.Collections.Generic.IDictionary<MeldaRix.Api.Client.Models.CapabilityName, MeldaRix.Api.Client.Models.Capability> GetCachedCapabilities(MeldaRix.Api.Client.Models.Item item);
    }
}
