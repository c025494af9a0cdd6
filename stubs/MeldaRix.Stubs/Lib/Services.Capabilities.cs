// Stand-in for the product's capability services (MeldaRix.Client.Services.Capabilities), which are not in this repo.
using System.Collections;
using System.Collections.Generic;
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

    /// <summary>
    /// The capabilities of one API provider ("sf" for the file service, "proxyservice" for the
    /// connector proxy) that the client announces with its requests.
    /// </summary>
    public class ProviderClientCapabilities
    {
        public ProviderClientCapabilities(string provider, IEnumerable<MeldaRix.Api.Client.ClientCapability> capabilities)
        {
            Provider = provider;
            Capabilities = new List<MeldaRix.Api.Client.ClientCapability>(capabilities ?? new MeldaRix.Api.Client.ClientCapability[0]);
        }

        public string Provider { get; }

        public IList<MeldaRix.Api.Client.ClientCapability> Capabilities { get; }
    }

    /// <summary>
    /// The capabilities the Windows client announces by default, per provider.
    /// </summary>
    public class DefaultClientCapabilities : IEnumerable<ProviderClientCapabilities>
    {
        private readonly List<ProviderClientCapabilities> providers = new List<ProviderClientCapabilities>
        {
            new ProviderClientCapabilities("sf", new[]
            {
                new MeldaRix.Api.Client.ClientCapability(nameof(MeldaRix.Api.Client.Models.CapabilityName.SendByStream)),
                new MeldaRix.Api.Client.ClientCapability(nameof(MeldaRix.Api.Client.Models.CapabilityName.RequestByStream)),
                new MeldaRix.Api.Client.ClientCapability(nameof(MeldaRix.Api.Client.Models.CapabilityName.SharingEnabled)),
            }),
            new ProviderClientCapabilities("proxyservice", new MeldaRix.Api.Client.ClientCapability[0]),
        };

        public IEnumerator<ProviderClientCapabilities> GetEnumerator() => providers.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
