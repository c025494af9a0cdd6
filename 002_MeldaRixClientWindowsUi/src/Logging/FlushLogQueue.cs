using System;
using System.Timers;

namespace MeldaRix.Client.Windows.Ui.Logging
{
    /// <summary>
    /// Adapted from reference example in https://github.com/serilog/serilog-sinks-file/blob/dev/src/Serilog.Sinks.File/Sinks/File/RollingFileSink.cs
    /// </summary>
    public class FlushLogQueue : IDisposable
    {
        private bool disposed;

        /// <summary>
        /// The owner passes itself in, so this class triggers its flushes.
        /// </summary>
        private IFlushQueue flushQueue;

        private readonly Timer timer;


        /// <summary>
        /// Used to periodically flush the log file to disk when there is one.
        /// This helps ensure that the file gets written to disk if the process
        /// is terminated and also makes the indexing of log files much more effective.
        /// </summary>
        /// <param name="flushQueue">The queue to be flushed on every interval.</param>
        /// <param name="interval">The flush interval.</param>
        public FlushLogQueue(IFlushQueue flushQueue, TimeSpan interval)
        {
            this.flushQueue = flushQueue;
            // System.Timers raises Elapsed on a thread pool thread, so Flush must be safe to run
            // concurrently with Emit.
            timer = new Timer(interval.TotalMilliseconds);
            timer.Elapsed += Timer_Elapsed;
            timer.Start();
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // Stopping before flushing keeps a slow flush from overlapping the next tick. The
            // timer restarts only after the flush, so the gap between flushes is the interval plus
            // the time the flush takes.
            timer.Stop();

            flushQueue?.Flush();

            // Once disposed the timer stays stopped, even if Dispose ran during the flush.
            if (!disposed)
                timer.Start();
        }

        /// <summary>
        /// Stop the flush task.
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;
                timer.Dispose();
            }
        }
    }
}
