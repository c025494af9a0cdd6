using GalaSoft.MvvmLight.Ioc;
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Services;
using MeldaRix.Client.ViewModels;
using MeldaRix.Client.Windows.Cbfs.AppLifecycle;
using MeldaRix.Client.Windows.Cbfs.ViewModels;
using MeldaRix.Client.Windows.Ui.Services;
using MeldaRix.Client.Windows.Ui.ViewModels;

namespace MeldaRix.Client.Windows.Ui
{
    /// <summary>
    /// This class contains static references to the shared services of the
    /// application and provides an entry point for the bindings.
    /// </summary>
    public static class Ioc
    {
        /// <summary>
        /// Gets or sets the service container.
        /// </summary>
        public static SimpleIoc ServiceLocator { get; set; }

        public static IMessenger Messenger { get; set; }

        public static IViewModelService ViewModelService { get; set; }

        /// <summary>
        /// A new container lookup happens on every access, so it only works after Setup has created
        /// ServiceLocator.
        /// </summary>
        public static IUIDispatcherService DispatcherService { get => ServiceLocator.GetInstance<IUIDispatcherService>(); }

        /// <summary>
        /// Must run before anything uses Messenger, ViewModelService, DispatcherService or
        /// ServiceLocator.Current; until then all of them are null or throw.
        /// </summary>
        public static void Setup(IAppEventNotifier appEventNotifier)
        {
            ServiceLocator = new SimpleIoc();

            ServiceRegister serviceRegister = new ServiceRegister();

            // All three view-model providers are registered together in one call.
            serviceRegister.RegisterServices(ServiceLocator, appEventNotifier, new IViewModelProvider[] { new ViewModelProvider(), new SfWindowsViewModelProvider(), new FuseViewModelProvider() });

            // Runs during Setup, so Setup must be called on the thread that will serve as the UI
            // thread.
            DispatcherService.InitializeUiThread();

            Messenger = ServiceLocator.GetInstance<IMessenger>();
            ViewModelService = ServiceLocator.GetInstance<IViewModelService>();

            // Gives static task extensions a reporting service, since they cannot get one through
            // injection.
            TaskExtensions.ReportingService = ServiceLocator.GetInstance<IReportingService>();

            // The connection check sets its hosts, re-check timer and network-change event going,
            // then evaluates once, before the app's first evaluation.
            ServiceLocator.GetInstance<IConnectionService>().Start();
        }
    }

    /// <summary>
    /// Alias for less typing, now that register and whatnot are all abstracted away.
    /// </summary>
    public static class ServiceLocator
    {
        /// <summary>
        /// Gets the base type container.
        /// </summary>
        public static SimpleIoc Current
        {
            get
            {
                // Null until Ioc.Setup has run.
                return Ioc.ServiceLocator;
            }
        }
    }
}
