/*
 * Combines two separate signals, an open login session and a live connection, into
 * IsUserConnected, which is true only when both hold. Login service and connection service events
 * update the matching flag and recompute the value, and subscribers are notified only when the
 * value actually changes. Subscriptions go through a subscription manager, which builds receivers
 * tied to the shared event source and to the TaskScheduler given to the constructor.
 */
using System;
using System.Security.Policy;
using System.Threading.Tasks;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Helpers;
using MeldaRix.Client.Interfaces.Request;
using MeldaRix.Client.Windows.Cbfs.Auth.ObrotroFilesAuth;
using MeldaRix.Client.Windows.Util.Event;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class UserConnectionService : IUserConnectionService, IChannelEventPublisher<bool>
    {
        private static readonly string LogTag = $"[{nameof(UserConnectionService)}]";

        private readonly IConnectionService connectionService;
        private readonly ILoginService loginService;
        private readonly ILogger logger;
        private readonly TaskScheduler taskScheduler;

        private readonly object updateLock = new object();
        private readonly ChannelEventSubscriptionManager<bool> channelEventSubscriptionManager = new ChannelEventSubscriptionManager<bool>();
        private readonly ChannelEventSource<bool> channelEventSource = new ChannelEventSource<bool>();

        /// <summary>
        /// Starts false, so IsUserConnected stays false until a session is created successfully.
        /// </summary>
        private bool isLoggedIn = false;
        private bool isConnectedToMeldaRix = false;
        private bool initialized = false;

        public UserConnectionService(
            IConnectionService connectionService,
            ILoginService loginService,
            ILogger logger,
            TaskScheduler taskScheduler)
        {
            this.connectionService = connectionService;
            this.loginService = loginService;
            this.logger = logger;
            this.taskScheduler = taskScheduler;
        }

        public bool IsUserConnected { get; private set; } = false;

        /// <summary>
        /// Only the first call registers handlers, so repeated calls do not subscribe twice. The
        /// connection state is read here, but IsUserConnected is not recomputed until the first
        /// login or connection event arrives.
        /// </summary>
        public void Initialize()
        {
            if (this.initialized)
            {
                return;
            }

            this.isConnectedToMeldaRix = this.connectionService.IsConnected();
            this.logger.Debug($"{LogTag} Initializing...");

            this.RegisterEvents();
            this.initialized = true;

            this.Subscribe(this.LogConnectionState);
        }

        private void RegisterEvents()
        {
            this.loginService.CreateSessionFinished += this.HandleCreateSessionFinished;
            this.loginService.DeleteSessionFinished += this.HandleDeleteSessionFinished;
            // The lambda is not kept anywhere, so this subscription stays for the service's
            // lifetime.
            this.connectionService.ConnectionChanged += (_, __) => this.HandleConnectionStateChanged();
        }

        private void HandleCreateSessionFinished(object o, CreateSessionFinishedEventArgs eventArgs)
        {
            this.isLoggedIn = eventArgs.IsSessionCreated;
            this.logger.Debug($"{LogTag} CreateSession finished. isLoggedIn is {this.isLoggedIn}");

            this.UpdateConnectionState();
        }

        /// <summary>
        /// Any finished session deletion counts as logged out, whatever the isAuthenticated
        /// argument says.
        /// </summary>
        private void HandleDeleteSessionFinished(object o, bool isAuthenticated)
        {
            this.isLoggedIn = false;
            this.logger.Debug($"{LogTag} DeleteSession finished. isLoggedIn is {this.isLoggedIn}");

            this.UpdateConnectionState();
        }

        private void HandleConnectionStateChanged()
        {
            this.isConnectedToMeldaRix = this.connectionService.IsConnected();
            this.logger.Debug($"{LogTag} Connection state changed. isConnected: {this.isConnectedToMeldaRix}");

            this.UpdateConnectionState();
        }

        /// <summary>
        /// The compare and the assignment run under the lock, so two concurrent events cannot both
        /// see the same old value and publish twice, and publishing happens outside the lock.
        /// Example: when connected and a session is then created, the value flips from false to
        /// true and true is published; a repeated connection event with the same result publishes
        /// nothing.
        /// </summary>
        private void UpdateConnectionState()
        {
            bool didIsUserConnectedValueChange = false;

            lock (this.updateLock)
            {
                bool updatedIsUserConnectedValue = this.isConnectedToMeldaRix && this.isLoggedIn;
                didIsUserConnectedValueChange = updatedIsUserConnectedValue != this.IsUserConnected;
                this.IsUserConnected = updatedIsUserConnectedValue;
            }

            if (didIsUserConnectedValueChange)
            {
                this.channelEventSource.PublishChangeEvent(this.IsUserConnected);
            }
        }

        private void LogConnectionState(bool isConnected)
        {
            this.logger.Debug($"{LogTag} UserIsConnected: {isConnected}");
        }

        /// <summary>
        /// Both overloads pass the manager GetReceiver, which wraps the handler in a receiver bound
        /// to the shared event source and scheduler.
        /// </summary>
        public void Subscribe(Action<bool> handler)
        {
            this.channelEventSubscriptionManager.Subscribe(handler, this.GetReceiver);
        }
        
        public void Subscribe(Func<bool, Task> handler)
        {
            this.channelEventSubscriptionManager.Subscribe(handler, this.GetReceiver);
        }

        public void Unsubscribe(Action<bool> handler)
        {
            this.channelEventSubscriptionManager.Unsubscribe(handler);
        }
        
        public void Unsubscribe(Func<bool, Task> handler)
        {
            this.channelEventSubscriptionManager.Unsubscribe(handler);
        }

        private ChannelEventReceiver<bool> GetReceiver(Action<bool> handler)
        {
            return new ChannelEventReceiver<bool>(this.channelEventSource, this.taskScheduler, handler);
        }
        
        private ChannelEventReceiver<bool> GetReceiver(Func<bool, Task> handler)
        {
            return new ChannelEventReceiver<bool>(this.channelEventSource, this.taskScheduler, handler);
        }
    }
}
