// Stand-in for the product's sync services (MeldaRix.Client.Sync.Services), which is not in this repo.
using System;

namespace MeldaRix.Client.Sync.Services
{
    public interface ILocalUserService
    {
    }
}
