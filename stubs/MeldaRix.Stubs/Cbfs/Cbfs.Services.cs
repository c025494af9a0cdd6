// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.Services), which is not in this repo.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace MeldaRix.Client.Windows.Cbfs.Services
{
    public interface IInternalActionService
    {
    }

    public interface IRunningFiles
    {
    }

    public interface IEndOfLifeClientService
    {
    }

    public interface IItemService
    {
    }

    public interface IActionService
    {
    }

    public interface IRemoteItemService
    {
    }

    public interface IExceptionDatabase
    {
    }

    public interface IAppStateService
    {
    }

    public interface IDummyItemsService
    {
    }

    public interface IAppStateMaintainer
    {
    }

    public interface IRemoteWipeService
    {
    }

    public interface IOakwoodResourceService
    {
    }

    public interface IItemSearcher
    {
    }

    public interface IConnectionChangeHandler
    {
    }

    public interface IAppUpdateRequestService
    {
    }

    public class AppStatesEventArgs
    {
    }

    public interface IDatabaseManager
    {
    }
}
