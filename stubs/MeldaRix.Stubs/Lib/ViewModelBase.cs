// Stand-in for the product's view-model base (MeldaRix.Client.ViewModels.SFViewModelBase), which is not in this repo.
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.ViewModels
{
    public abstract class SFViewModelBase : ViewModelBase
    {
        protected SFViewModelBase(IAppService appService, IMessenger messenger, object dispatcherService, IIdentityService identityService)
            : base(messenger)
        {
            AppService = appService;
            DispatcherService = dispatcherService;
            IdentityService = identityService;
        }

        protected IAppService AppService { get; }

        protected object DispatcherService { get; }

        protected IIdentityService IdentityService { get; }
    }
}
