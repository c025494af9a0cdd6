// Stand-in for the product's view-model base (MeldaRix.Client.ViewModels.SFViewModelBase), which is not in this repo.
using System;
using System.Linq.Expressions;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using CommonServiceLocator;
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
        private bool? isVisible;
        private bool isInUse;
        private MeldaRix.Client.Core.Actions.IActionService actionService;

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
        /// The actions on items, folders, workflows and access controls, taken from the app's
        /// service container the first time it is needed.
        /// </summary>
        public MeldaRix.Client.Core.Actions.IActionService ActionService
        {
            get
            {
                if (actionService == null && ServiceLocator.IsLocationProviderSet)
                {
                    actionService = ServiceLocator.Current.GetInstance<MeldaRix.Client.Core.Actions.IActionService>();
                }

                return actionService;
            }
        }

        /// <summary>
        /// The app's API client; null when the view model has no app service.
        /// </summary>
        protected MeldaRix.Client.ApiWrapper.ISfWindowsMeldaRixClient MeldaRixClient => AppService?.MeldaRixClient;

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
        /// Whether the view showing this view model is visible; null while no view has shown it.
        /// </summary>
        public bool? IsVisible
        {
            get => isVisible;
            set => Set(ref isVisible, value);
        }

        /// <summary>
        /// True while a view is using this view model.
        /// </summary>
        public bool IsInUse
        {
            get => isInUse;
            set => Set(ref isInUse, value);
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

        /// <summary>
        /// Runs an action and never throws: a failure is handed to HandleActionResult and the
        /// result is false.
        /// </summary>
        protected async Task<bool> SafeActionExecute(Func<Task> actionToExecute, MeldaRix.Client.Core.BreadcrumbBase breadcrumbBase)
        {
            try
            {
                await actionToExecute();
                return true;
            }
            catch (Exception ex)
            {
                HandleActionResult(ex, breadcrumbBase);
                return false;
            }
        }

        /// <summary>
        /// Reports a failed action (logged when ignorable, otherwise sent to error reporting) and
        /// asks for it to be shown with an ErrorMessage, unless it was a cancellation.
        /// </summary>
        protected void HandleActionResult(Exception actionException, MeldaRix.Client.Core.BreadcrumbBase breadcrumbBase, bool suppressException = false)
        {
            if (actionException == null || suppressException)
            {
                return;
            }

            if (MeldaRix.Client.Core.Extensions.ExceptionExtensions.IsIgnorableException(actionException))
            {
                AppService?.LoggingService?.Error(actionException, breadcrumbBase?.Breadcrumb ?? actionException.Message);
            }
            else
            {
                AppService?.ReportingService?.HandledException(actionException, false);
            }

            if (actionException is TaskCanceledException)
            {
                return;
            }

            var exception = breadcrumbBase == null ? actionException : breadcrumbBase.ToException(actionException);
            MessengerInstance.Send(new MeldaRix.Client.Core.Messages.ErrorMessage(exception, breadcrumbBase?.Breadcrumb ?? string.Empty));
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
