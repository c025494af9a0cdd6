/*
 * Hosts the context-menu IPC channel for the lifetime of a session. Start creates a named
 * close-request event, hooks a session-end callback, builds and starts a `Listener`, and signals a
 * named ready event. It then parks a thread-pool work item until either event fires, and that work
 * item disposes everything. Stop only signals the close request, so teardown always runs through
 * `Dispose(true)`, which the `disposed` flag limits to one run. Exceptions from the initialization
 * steps reach the caller of Start after `started` is already true.
 */
using System;
using System.Threading;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Core.Services.Connection;
using MeldaRix.Client.Windows.Cbfs.Conflict;
using MeldaRix.Client.Windows.Ui.Enums;
using MeldaRix.Client.Windows.Ui.Exceptions;
using MeldaRix.Client.Windows.Ui.Helpers;
using MeldaRix.Client.Windows.Ui.Interop;
using MeldaRix.Client.Windows.Ui.IPC;

namespace MeldaRix.Client.Windows.Ui.ContextMenu
{
    public class ContextMenuService : IContextMenuService, IDisposable
    {
        private static readonly string LogTag = "[ContextMenuService]";
        private readonly ILogger logger;
        private readonly IReportingService reportingService;
        private readonly Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy;
        private readonly Lazy<IContextMenuActionService> actionServiceLazy;
        private readonly object startLock = new object();
        private readonly IContextMenuActionHandler contextMenuActionHandler;
        private readonly IConnectionService connectionService;
        private readonly ISecureEventWaitHandleManager secureEventWaitHandleManager;
        /// <summary>
        /// Auto-reset event signaled by the session listener callback; it is one of the two handles
        /// WaitForEndOrClose blocks on.
        /// </summary>
        private AutoResetEvent sessionEnd;
        /// <summary>
        /// Named manual-reset event. Once set it stays signaled, so a Stop that runs before the
        /// wait begins still ends it.
        /// </summary>
        private SecureEventWaitHandle closeRequest;
        private Listener ipcListener;
        private bool started;
        /// <summary>
        /// Makes the teardown in Dispose(bool) happen at most once, whether it is reached from
        /// Dispose, the finalizer, the thread-pool wait or the catch in Stop.
        /// </summary>
        private bool disposed;

        public ContextMenuService(ILogger logger, IReportingService reportingService,
            IContextMenuActionHandler contextMenuActionHandler,
            IConnectionService connectionService,
            ISecureEventWaitHandleManager secureEventWaitHandleManager,
            Lazy<IAutoConflictResolutionService> autoConflictResolutionLazy,
            Lazy<IContextMenuActionService> actionServiceLazy)
        {
            this.logger = logger;
            this.reportingService = reportingService;
            this.contextMenuActionHandler = contextMenuActionHandler;
            this.connectionService = connectionService;
            this.secureEventWaitHandleManager = secureEventWaitHandleManager;
            this.autoConflictResolutionLazy = autoConflictResolutionLazy;
            this.actionServiceLazy = actionServiceLazy;
        }

        // Destructor
        ~ContextMenuService()
        {
            // Passing false skips the managed teardown and only marks the instance disposed.
            Dispose(false);
        }

        public void Start()
        {
            lock (startLock)
            {
                // The check and the set share one lock, so concurrent callers get a single
                // initialization and the rest return here.
                if (started)
                {
                    logger.Info("Context menu already initialized, skipping initialize call");
                    return;
                }

                started = true;
            }

            // Both wait handles must exist before the wait is queued, because WaitForEndOrClose
            // reads them without null checks.
            InitCloseRequest();
            InitSessionEndListener();

            InitIpcListener();
            StartIpcListener();
            SetWinReadyEvent();

            // The wait runs on a pool thread, so Start returns as soon as readiness has been
            // signaled.
            ThreadPool.QueueUserWorkItem(WaitForEndOrClose);
        }

        public void Stop()
        {
            try
            {
                logger.Trace(LogTag + ": Stop: Stopping ContextMenuService.");
                // Teardown happens on the waiting pool thread once this set wakes it. When Start
                // never ran, closeRequest is null and nothing is signaled.
                closeRequest?.Set();
                started = false;
                logger.Trace(LogTag + ": Stop: Stopped ContextMenuService.");
            }
            catch (Exception e)
            {
                logger.Error(e, LogTag + ": Stop: Unable to stop ContextMenuService.");
                // When signaling throws, resources are released here instead of through the
                // waiting thread.
                Dispose(true);
            }
        }

        private void InitCloseRequest()
        {
            closeRequest = secureEventWaitHandleManager.Create(EventResetMode.ManualReset, "Local\\SfWinCloseRequest", true);

            // If the handle is unavailable, Start aborts before any listener is created.
            if (!closeRequest.IsAvailable)
            {
                throw new Exception("Unable to create close request event");
            }
        }

        private void InitSessionEndListener()
        {
            sessionEnd = new AutoResetEvent(false);

            SessionListener sessionListener = new SessionListener(logger);

            // The callback ignores its argument and only signals sessionEnd. A false return from
            // SetHandler aborts Start.
            bool setHandlerResult = sessionListener.SetHandler(s => sessionEnd.Set());
            if (!setHandlerResult)
            {
                throw new Exception("SessionListener failed to set the handler");
            }
        }

        private void InitIpcListener()
        {
            try
            {
                // Any earlier listener is disposed before it is replaced. Construction failures
                // are rethrown with the original exception kept as the inner exception.
                ipcListener?.Dispose();
                ipcListener = new Listener(logger, reportingService, contextMenuActionHandler, connectionService, autoConflictResolutionLazy, actionServiceLazy);
            }
            catch (Exception e)
            {
                throw new Exception("IPC listener failed to instantiate.", e);
            }
        }

        private void StartIpcListener()
        {
            // Starts as IpcNotFound so that a missing listener reports that code instead of
            // success.
            SfResult result = SfResult.SfError_IpcNotFound;
            if (ipcListener != null)
            {
                result = ipcListener.Start();
            }

            if (result != SfResult.SfSuccess)
            {
                throw new IpcException(result, "IPC listener failed to start");
            }
        }

        private void SetWinReadyEvent()
        {
            // This handle is released when the using block ends, unlike closeRequest, which is
            // kept until Dispose.
            using (SecureEventWaitHandle readyEventHandle = secureEventWaitHandleManager.Create(EventResetMode.ManualReset, "Local\\SfWindowsReadyEvent", true))
            {
                if (!readyEventHandle.IsAvailable)
                {
                    throw new Exception("Unable to create ready event");
                }

                readyEventHandle.Set();
            }
        }

        private void WaitForEndOrClose(object stateInfo)
        {
            // Returns when the first of the two handles is signaled, then disposes the service on
            // this pool thread.
            WaitHandle.WaitAny(new WaitHandle[] {sessionEnd, closeRequest.WaitHandle});
            Dispose(true);
        }

        #region Dispose Pattern

        public void Dispose()
        {
            Dispose(true);

            // Dispose has already released the handles, so the finalizer is skipped.
            GC.SuppressFinalize(this);
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposed)
            {
                return;
            }

            if (disposing)
            {
                // The listener is shut down before the close and session events are released.
                if (ipcListener != null)
                {
                    logger.Trace(LogTag + ": Dispose: IPC Listener shutting down.");
                    ipcListener.Dispose();
                    logger.Trace(LogTag + ": Dispose: IPC Listener shutdown.");
                }

                closeRequest?.Dispose();
                sessionEnd?.Close();
                sessionEnd?.Dispose();
            }

            disposed = true;
        }

        #endregion
    }
}
