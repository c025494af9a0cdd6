/*
 * Copies text or a URI's string to the Windows clipboard on the UI thread, trying up to three
 * times. Each failure is logged, and the attempts run in the background, so callers return before
 * the copy finishes.
 */
using MeldaRix.Client.Core.Extensions;
using MeldaRix.Client.Core.Services;
using System;
using System.Threading.Tasks;
using ILogger = MeldaRix.Api.Client.Logging.ILogger;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class ClipboardService : IClipboardService
    {
        private const int ClipboardRetryCount = 3;
        private readonly IReportingService reportingService;
        private readonly IUIDispatcherService dispatcherService;

        public ClipboardService(IReportingService reportingService, IUIDispatcherService dispatcherService)
        {
            this.reportingService = reportingService;
            this.dispatcherService = dispatcherService;
        }

        public void SetText(string text)
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                InnerOperation(() =>
                {
                    System.Windows.Clipboard.SetDataObject(text);
                }).Forget(reportingService);
            });
        }

        public void SetUri(Uri uri)
        {
            dispatcherService.CheckBeginInvokeOnUI(() =>
            {
                InnerOperation(() =>
                {
                    System.Windows.Clipboard.SetDataObject(uri.ToString());
                }).Forget(reportingService);
            });
        }

        /// <summary>
        /// A success breaks out with no delay. Each failure is logged, followed by a 100 ms wait:
        /// two failures and a success give two waits; three failures give three log entries and
        /// three waits, then the method ends without throwing. A null uri in SetUri throws inside
        /// the action, so it is caught and retried the same way.
        /// </summary>
        private async Task InnerOperation(Action clipboardAction)
        {
            var count = 0;

            while (count < ClipboardRetryCount)
            {
                try
                {
                    clipboardAction();
                    break;
                }
                catch (Exception ex)
                {
                    // The logger is fetched from the service locator on each failure rather than
                    // injected.
                    ServiceLocator.Current.GetInstance<ILogger>().Error(ex, "[ClipboardService] Copy to Clipboard failed.");
                }
                count++;
                await Task.Delay(100); // Resumes on the captured UI context so the next attempt runs there.
            }
        }
    }
}
