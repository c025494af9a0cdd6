// Stand-in for the product's capability service (MeldaRix.Client.Services.Capabilities), which is not in this repo.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Models;

namespace MeldaRix.Client.Services.Capabilities
{
    /// <summary>
    /// A set of capabilities of an item or of the account.
    /// </summary>
    public class ItemCapabilitySet : IItemCapabilities
    {
        public ItemCapabilitySet(IEnumerable<CapabilityName> names)
        {
            Capabilities = new Dictionary<CapabilityName, Capability>();
            foreach (var name in names ?? Enumerable.Empty<CapabilityName>())
            {
                Capabilities[name] = new Capability { Name = name };
            }
        }

        public IDictionary<CapabilityName, Capability> Capabilities { get; }

        public bool Has(CapabilityName name) => Capabilities.ContainsKey(name);

        /// <summary>A link to the item can be made: sharing is on.</summary>
        public bool SupportsGetSendLink() => Has(CapabilityName.SharingEnabled);

        /// <summary>The item can be sent by e-mail: sharing is on and its content can be streamed to recipients.</summary>
        public bool SupportsSharingSend() => Has(CapabilityName.SharingEnabled) && Has(CapabilityName.SendByStream);
    }

    /// <summary>
    /// The capabilities of items and of the account, worked out from what the API client announces
    /// for the item's provider and what the API store allows on the item (its sharing, download and
    /// upload rights). Results are cached per item; entries asked for as removable are dropped when
    /// the account capabilities are refreshed.
    /// </summary>
    public class CapabilityService : ICapabilityService
    {
        private const string AccountKey = "\u0001account";
        private const string MeldaRixProvider = "sf";
        private const string ConnectorProvider = "proxyservice";

        private readonly IMeldaRixClient meldaRixClient;
        private readonly ConcurrentDictionary<string, CacheEntry> cache = new ConcurrentDictionary<string, CacheEntry>(StringComparer.OrdinalIgnoreCase);

        public CapabilityService(IMeldaRixClient meldaRixClient)
        {
            this.meldaRixClient = meldaRixClient ?? throw new ArgumentNullException(nameof(meldaRixClient));
        }

        public Task<IItemCapabilities> GetAccountCapabilities(bool refresh)
        {
            if (refresh)
            {
                foreach (var entry in cache.Where(e => e.Value.Removable || e.Key == AccountKey).ToList())
                {
                    cache.TryRemove(entry.Key, out _);
                }
            }

            var capabilities = cache.GetOrAdd(AccountKey, _ => new CacheEntry(Compute(AccountRoot(), MeldaRixProvider), false)).Capabilities;
            return Task.FromResult<IItemCapabilities>(capabilities);
        }

        public Task<IItemCapabilities> GetCapabilitiesAsync(Item item, bool removable = true)
        {
            if (item == null)
            {
                return GetAccountCapabilities(false);
            }

            var key = KeyOf(item);
            if (key == null)
            {
                return Task.FromResult<IItemCapabilities>(Compute(item, ProviderOf(item)));
            }

            var entry = cache.GetOrAdd(key, _ => new CacheEntry(Compute(item, ProviderOf(item)), removable));
            return Task.FromResult<IItemCapabilities>(entry.Capabilities);
        }

        /// <summary>
        /// The capabilities found for the item so far; empty when none were asked for yet.
        /// </summary>
        public IDictionary<CapabilityName, Capability> GetCachedCapabilities(Item item)
        {
            var key = item == null ? AccountKey : KeyOf(item);
            if (key != null && cache.TryGetValue(key, out var entry))
            {
                return new Dictionary<CapabilityName, Capability>(entry.Capabilities.Capabilities);
            }

            return new Dictionary<CapabilityName, Capability>();
        }

        private ItemCapabilitySet Compute(Item item, string provider)
        {
            var announced = Announced(provider);
            var stored = Store?.FindItem(item?.Id) ?? Store?.FindItem(item?.url) ?? item;
            var info = stored?.Info;
            var names = new List<CapabilityName>();
            foreach (var name in announced)
            {
                switch (name)
                {
                    case CapabilityName.SharingEnabled:
                        if (info?.CanSend != false)
                        {
                            names.Add(name);
                        }

                        break;
                    case CapabilityName.SendByStream:
                        if (info?.CanSend != false && info?.CanDownload != false)
                        {
                            names.Add(name);
                        }

                        break;
                    case CapabilityName.RequestByStream:
                        if ((stored == null || stored is Folder) && info?.CanUpload != false)
                        {
                            names.Add(name);
                        }

                        break;
                    default:
                        names.Add(name);
                        break;
                }
            }

            return new ItemCapabilitySet(names);
        }

        /// <summary>
        /// The capabilities the API client announces for the provider, as capability names.
        /// </summary>
        private IEnumerable<CapabilityName> Announced(string provider)
        {
            var configured = meldaRixClient.Configuration?.ClientCapabilities;
            if (configured == null || !configured.TryGetValue(provider, out var capabilities) || capabilities == null)
            {
                return Enumerable.Empty<CapabilityName>();
            }

            var names = new HashSet<CapabilityName>();
            foreach (var capability in capabilities.ToList())
            {
                if (capability?.Name != null && Enum.TryParse(capability.Name, true, out CapabilityName name))
                {
                    names.Add(name);
                }
            }

            return names;
        }

        private string ProviderOf(Item item)
        {
            var provider = meldaRixClient.GetProvider(item.url);
            return string.Equals(provider, MeldaRixProvider, StringComparison.OrdinalIgnoreCase) ? MeldaRixProvider : ConnectorProvider;
        }

        private Item AccountRoot() => Store?.FindItem("top");

        private MeldaRixStore Store => (meldaRixClient as InternalMeldaRixClient)?.Store;

        private static string KeyOf(Item item) => item.Id ?? item.url?.ToString();

        private sealed class CacheEntry
        {
            public CacheEntry(ItemCapabilitySet capabilities, bool removable)
            {
                Capabilities = capabilities;
                Removable = removable;
            }

            public ItemCapabilitySet Capabilities { get; }

            public bool Removable { get; }
        }
    }
}
