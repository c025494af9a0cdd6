/*
 * Closes the separate sync process. If it is running, a named system-wide event asks it to close,
 * and the process is polled once a second until it is gone or the wait runs out, after which it is
 * killed. The same running check decides the final answer, so Close reports true only when the
 * process is no longer found.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.Helpers;
using MeldaRix.Client.Windows.Ui.Helpers;

namespace MeldaRix.Client.Windows.Ui.Services.SyncMigration
{
    public class SyncAppExitHelper : ISyncAppExitHelper
    {
        private static readonly string LogTag = "[SyncAppExitHelper]";

        /// <summary>
        /// The Global\ prefix places the event in the machine-wide namespace, so a process in
        /// another session can open the same event.
        /// </summary>
        private const string CloseEventSync = @"Global\SyncCloseRequest";
        private const string SyncName = "MeldaRixSync";

        private readonly ISecureEventWaitHandleManager secureEventWaitHandleManager;
        private readonly IProcessHelper processHelper;
        private readonly ILogger logger;

        public SyncAppExitHelper(IProcessHelper processHelper, ISecureEventWaitHandleManager secureEventWaitHandleManager, ILogger logger)
        {
            this.secureEventWaitHandleManager = secureEventWaitHandleManager;
            this.processHelper = processHelper;
            this.logger = logger;
        }

        /// <summary>
        /// Exceptions, including a cancellation raised by the delay in WaitForSyncExit, are logged
        /// and swallowed; the result still comes from a fresh running check at the end.
        /// </summary>
        public async Task<bool> Close(int waitSeconds, CancellationToken cancellationToken)
        {
            try
            {
                if (!IsSyncRunning())
                {
                    return true;
                }

                // When the event cannot be set, the process is killed at once instead of waiting.
                var eventIsSet = SetEvent(CloseEventSync);

                if (!eventIsSet)
                {
                    logger.Warn($"{LogTag} Error in setting event, so just terminating the app");
                    ExitSync();
                }
                else
                {
                    var waitDone = await WaitForSyncExit(waitSeconds, cancellationToken);

                    if (!waitDone)
                    {
                        logger.Warn($"{LogTag} Error in waiting for exit event, so just terminating the app");
                        ExitSync();
                    }
                    else
                    {
                        logger.Trace($"{LogTag} Wait done. sync exited");
                    }
                }
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} error while wait for app exit");
            }

            return !IsSyncRunning();
        }

        private bool SetEvent(string eventName)
        {
            // The handle is disposed after Set in either case; false means the manager could not
            // supply an available event under that name.
            using (var waitHandle = secureEventWaitHandleManager.Open(eventName))
            {
                if (waitHandle.IsAvailable)
                {
                    waitHandle.Set();
                    return true;
                }
            }

            return false;
        }

        private bool IsSyncRunning()
        {
            var running = processHelper.IsProcessRunning(SyncName, true);

            logger.Info($"{LogTag} IsSyncRunning: {running}");

            return running;
        }

        private void ExitSync()
        {
            processHelper.KillProcess(SyncName, true);
        }

        // aggressively polls every second. we must actively check process as we can't
        // wait on a ManualResetEvent etc. since it's another process.
        private async Task<bool> WaitForSyncExit(int waitSeconds, CancellationToken cancellationToken)
        {
            // With waitSeconds 5, the check runs at about 0, 1, 2, 3, 4 and 5 seconds: six checks
            // and five delays, since no delay follows the last check. A negative value skips the
            // loop and returns false.
            while (waitSeconds >= 0)
            {
                logger.Trace($"{LogTag} WaitForSyncExit: checking if still running");

                if (!IsSyncRunning())
                {
                    logger.Trace($"{LogTag} WaitForSyncExit: not running");

                    return true;
                }

                if (waitSeconds > 0)
                {
                    await Task.Delay(1000, cancellationToken);
                }

                waitSeconds--;
            }

            return false;
        }
    }
}
