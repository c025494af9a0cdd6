// Stand-in for the product's view-model base (MeldaRix.Client.ViewModels.SFViewModelBase), which is not in this repo.
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.ViewModels
{
    /// <summary>
    /// Base of the client's view models: the app services, the messenger, the UI dispatcher and the
    /// signed-in identity, plus a busy flag.
    /// </summary>
    public abstract class SFViewModelBase : ViewModelBase
    {
        private bool isBusy;

        protected SFViewModelBase(IAppService appService, IMessenger messenger, object dispatcherService, IIdentityService identityService)
            : base(messenger)
        {
            AppService = appService;
            DispatcherService = dispatcherService;
            IdentityService = identityService;
        }

        public IAppService AppService { get; }

        public IIdentityService IdentityService { get; }

        /// <summary>
        /// The UI dispatcher service (MeldaRix.Client.Core.Services.IUIDispatcherService).
        /// </summary>
        protected object DispatcherService { get; }

        public virtual bool IsBusy
        {
            get => isBusy;
            set => Set(ref isBusy, value);
        }
    }
}
