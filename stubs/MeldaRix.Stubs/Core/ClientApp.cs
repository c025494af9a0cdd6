// Stand-in for the product's shared client core library (MeldaRix.Client.Core.ClientApp), which is not in this repo.
#nullable enable
using System;
using System.Threading;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.AppLifecycle;

namespace MeldaRix.Client.Core
{
    /// <summary>
    /// Base of the running client: holds the reporting and connection services and follows the
    /// application's lifecycle events. The closing work runs once, whether the application closes
    /// or the Windows session ends; an unhandled exception is reported as fatal.
    /// </summary>
    public abstract class ClientApp
    {
        protected readonly IReportingService reportingService;
        protected readonly IConnectionService connectionService;
        private int closed;

        protected ClientApp(IAppEventNotifier appEventNotifier, IReportingService reportingService, IConnectionService connectionService)
        {
            AppEventNotifier = appEventNotifier ?? throw new ArgumentNullException(nameof(appEventNotifier));
            this.reportingService = reportingService ?? throw new ArgumentNullException(nameof(reportingService));
            this.connectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));

            appEventNotifier.ApplicationClosing += (sender, args) =>
            {
                if (Interlocked.Exchange(ref closed, 1) == 0)
                {
                    OnApplicationClosing();
                }
            };
            appEventNotifier.SessionIsEnding += (sender, args) =>
            {
                if (Interlocked.Exchange(ref closed, 1) == 0)
                {
                    OnSessionClosing(args);
                }
            };
            // An exception that reached the UI thread unhandled is reported as fatal while the
            // application still holds its reporting service.
            appEventNotifier.ApplicationUnhandledException += (sender, args) => this.reportingService.HandledException(args.Exception, true);
        }

        protected IAppEventNotifier AppEventNotifier { get; }

        /// <summary>Closing work when the application closes.</summary>
        protected virtual void OnApplicationClosing()
        {
        }

        /// <summary>Closing work when the Windows session ends.</summary>
        protected virtual void OnSessionClosing(SessionCancelEventArgs e)
        {
        }
    }
}
