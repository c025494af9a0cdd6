// Stand-in for the product's shared client services (MeldaRix.Client.Services), which is not in this repo.
using System;

namespace MeldaRix.Client.Services
{
    public interface IAppService
    {
    }

    public interface IIdentityService
    {
    }

    public interface ISettingsProvider
    {
    }

    public interface IAccountStorageEnforcementService
    {
    }

    public interface IViewModelService
    {
    }
}
