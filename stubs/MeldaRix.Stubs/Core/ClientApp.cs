// Stand-in for the product's shared client core library (MeldaRix.Client.Core.ClientApp), which is not in this repo.
#nullable enable
using System;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;

namespace MeldaRix.Client.Core
{
    /// <summary>
    /// Base of the running client: holds the reporting and connection services and runs the
    /// closing work once, whether the application closes by itself or through <see cref="Exit"/>.
    /// </summary>
    public abstract class ClientApp
    {
        protected readonly IReportingService reportingService;
        private int closed;

        /// <param name="appEventNotifier">
        /// The application's lifecycle notifier; its ApplicationClosing event runs
        /// <see cref="OnApplicationClosing"/>.
        /// </param>
        protected ClientApp(object appEventNotifier, IReportingService reportingService, IConnectionService connectionService)
        {
            this.reportingService = reportingService ?? throw new ArgumentNullException(nameof(reportingService));
            ConnectionService = connectionService ?? throw new ArgumentNullException(nameof(connectionService));
            AppEventNotifier = appEventNotifier;

            var closingEvent = appEventNotifier?.GetType().GetEvent("ApplicationClosing", BindingFlags.Public | BindingFlags.Instance);
            if (closingEvent != null && closingEvent.EventHandlerType == typeof(EventHandler))
            {
                closingEvent.AddEventHandler(appEventNotifier, new EventHandler((s, e) => RunClosing()));
            }
        }

        protected object AppEventNotifier { get; }

        protected IConnectionService ConnectionService { get; }

        /// <summary>Whether the application may exit now.</summary>
        protected virtual bool CanExit()
        {
            return true;
        }

        /// <summary>Command handler that exits the application.</summary>
        protected Task ExecuteExitCommand()
        {
            return Exit();
        }

        /// <summary>Runs the closing work and ends the process.</summary>
        protected virtual async Task Exit()
        {
            await Task.Run(RunClosing).ConfigureAwait(false);
            Environment.Exit(0);
        }

        /// <summary>Closing work of the application; runs once.</summary>
        protected abstract void OnApplicationClosing();

        private void RunClosing()
        {
            if (Interlocked.Exchange(ref closed, 1) == 0)
            {
                OnApplicationClosing();
            }
        }
    }
}
