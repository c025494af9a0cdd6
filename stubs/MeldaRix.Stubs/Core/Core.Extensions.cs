// Stand-in for the product's shared client core library (MeldaRix.Client.Core.Extensions), which is not in this repo.
#nullable enable
using System.Threading.Tasks;
using MeldaRix.Client.Core.Services;

namespace MeldaRix.Client.Core.Extensions
{
    /// <summary>Fire-and-forget with the failure reported.</summary>
    public static class ReportingTaskExtensions
    {
        /// <summary>
        /// Lets a task run on without awaiting it; a failure is passed to the reporting service
        /// as a handled, non-fatal exception (or only observed when no service is given).
        /// </summary>
        public static void Forget(this Task task, IReportingService? reportingService)
        {
            task.ContinueWith(t =>
            {
                var exception = t.Exception?.GetBaseException();
                if (exception != null)
                {
                    reportingService?.HandledException(exception, false);
                }
            }, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
