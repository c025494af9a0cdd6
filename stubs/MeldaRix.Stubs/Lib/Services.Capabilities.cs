// Stand-in for the product's capability services (MeldaRix.Client.Services.Capabilities), which is not in this repo.
using System;

namespace MeldaRix.Client.Services.Capabilities
{
    public interface ICapabilityService
    {
    }

    public interface IItemCapabilities
    {
    }
}
