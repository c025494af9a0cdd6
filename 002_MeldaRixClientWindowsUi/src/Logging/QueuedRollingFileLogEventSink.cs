/*
 * Buffers Serilog events in memory and writes them to a rolling log file in batches. Emit appends
 * each event to a list under a spin lock. The FlushLogQueue built in the constructor calls Flush
 * every 10 seconds, which moves the buffered events out of the list and writes them, sorted by
 * timestamp, on a thread-pool task. Dispose stops that timer first, then writes whatever is left
 * synchronously and disposes the writer.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Serilog.Core;
using Serilog.Events;

namespace MeldaRix.Client.Windows.Ui.Logging
{
    public class QueuedRollingFileLogEventSink : ILogEventSink, IFlushQueue, IDisposable
    {
        private readonly IRollingLogFileWriter logFileWriter;
        private readonly FlushLogQueue flushQueue;
        private bool disposed;

        internal readonly List<LogEvent> LogEvents;
        /// <summary>
        /// SpinLock is a mutable struct, so this field must not be made readonly, or Enter and Exit
        /// would act on defensive copies instead of the shared lock.
        /// </summary>
        private SpinLock eventListLock;

        private Exception DisposedException() => new ObjectDisposedException("QueuedRollingFileLogEventSink");

        public QueuedRollingFileLogEventSink(int capacity, RollingLogFileWriter logFileWriter)
        {
            LogEvents = new List<LogEvent>(capacity);
            this.logFileWriter = logFileWriter;
            flushQueue = new FlushLogQueue(this, TimeSpan.FromSeconds(10));
        }

        public void Emit(LogEvent logEvent)
        {
            // After Dispose nothing flushes the list any more, so late events are rejected with
            // ObjectDisposedException instead of being silently kept.
            if (disposed)
                throw DisposedException();

            // lockTaken tells the finally block whether Enter really acquired the lock, so Exit is
            // only called by the thread that owns it.
            var lockTaken = false;
            try
            {
                eventListLock.Enter(ref lockTaken);
                LogEvents.Add(logEvent);
            }
            finally
            {
                if (lockTaken)
                    eventListLock.Exit();
            }
        }

        /// <summary>
        /// Disposes the implementation, properly
        /// </summary>
        public void Dispose()
        {
            if (!disposed)
            {
                disposed = true;

                //Dispose of the flusher first to avoid queueing flush commands after dispose starts
                flushQueue.Dispose();
                FlushQueue(disposing: true);
            }
        }

        public void Flush()
        {
            if (!disposed)
                FlushQueue(disposing: false);
        }

        private void FlushQueue(bool disposing=false)
        {
            List<LogEvent> queuedEvents = null;

            var lockTaken = false;
            try
            {
                eventListLock.Enter(ref lockTaken);
                if (LogEvents.Count > 0)
                {
                    // Copying and clearing inside the lock, then writing outside it, keeps Emit
                    // blocked only for the copy and never for file IO.
                    queuedEvents = new List<LogEvent>(LogEvents);
                    LogEvents.Clear();
                }
            }
            finally
            {
                if (lockTaken)
                    eventListLock.Exit();
            }

            if (queuedEvents != null)
            {
                if (disposing)
                {
                    // While disposing, the write runs on the calling thread so the last events
                    // reach the writer before it is disposed on the next line.
                    WriteOutEvents(queuedEvents);
                    logFileWriter.Dispose();
                }
                else
                {
                    //Queue up the writer frame and spin
                    Task.Run(() => { WriteOutEvents(queuedEvents); });
                }
            }
            else if (disposing)
            {
                logFileWriter.Dispose();
            }
        }


        private void WriteOutEvents(List<LogEvent> queuedEvents)
        {
            // OrderBy is stable, so events queued with timestamps 2, 1, 2 are written as the
            // second, then the first, then the third.
            var eventsInOrder = queuedEvents.OrderBy(x => x.Timestamp).ToArray();
            logFileWriter.WriteMessageToLogFile(eventsInOrder);
        }
    }
}
