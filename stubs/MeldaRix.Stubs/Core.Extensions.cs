// Stand-in for the product's core client library extensions (MeldaRix.Client.Core.Extensions), which are not in this repo.
using System.Threading.Tasks;

namespace MeldaRix.Client.Core.Extensions
{
    public static partial class TaskExtensions
    {
        /// <summary>
        /// Lets a task run on without awaiting it; its exception is observed so it does not surface later.
        /// </summary>
        public static void Forget(this Task task)
        {
            task.ContinueWith(t => t.Exception, TaskContinuationOptions.OnlyOnFaulted);
        }
    }
}
