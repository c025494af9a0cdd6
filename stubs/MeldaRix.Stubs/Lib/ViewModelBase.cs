// Stand-in for the product's view-model base (MeldaRix.Client.ViewModels.SFViewModelBase), which is not in this repo.
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using GalaSoft.MvvmLight;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Analytics;
using MeldaRix.Client.Services;

namespace MeldaRix.Client.ViewModels
{
    /// <summary>
    /// Base of the client's view models: the app services, the messenger, the UI dispatcher and the
    /// signed-in identity, plus busy and loaded flags. The messages a view model listens to are
    /// registered once, when it is created.
    /// </summary>
    public abstract class SFViewModelBase : ViewModelBase
    {
        private bool isBusy;
        private bool isLoaded;

        protected SFViewModelBase(IAppService appService, IMessenger messenger, IUIDispatcherService dispatcherService, IIdentityService identityService)
            : base(messenger)
        {
            AppService = appService;
            DispatcherService = dispatcherService;
            IdentityService = identityService;
            RegisterMessages();
        }

        public IAppService AppService { get; }

        public IIdentityService IdentityService { get; }

        public IUIDispatcherService DispatcherService { get; }

        /// <summary>
        /// The app's analytics service; null when the view model has no app service.
        /// </summary>
        protected IAnalyticsService AnalyticsService => AppService?.AnalyticsService;

        public virtual bool IsBusy
        {
            get => isBusy;
            set => Set(ref isBusy, value);
        }

        /// <summary>
        /// True once the view model's data is loaded; Reset clears it.
        /// </summary>
        public virtual bool IsLoaded
        {
            get => isLoaded;
            set => Set(ref isLoaded, value);
        }

        /// <summary>
        /// Returns the view model to its unloaded state so it can be loaded again.
        /// </summary>
        public virtual void Reset()
        {
            IsBusy = false;
            IsLoaded = false;
        }

        /// <summary>
        /// Registers the messages the view model listens to on MessengerInstance.
        /// </summary>
        protected virtual void RegisterMessages()
        {
        }

        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            RaisePropertyChanged(propertyName);
        }

        protected virtual void OnPropertyChanged<T>(Expression<Func<T>> propertyExpression)
        {
            RaisePropertyChanged(propertyExpression);
        }
    }
}
