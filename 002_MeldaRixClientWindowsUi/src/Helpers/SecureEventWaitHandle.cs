using System;
using System.Diagnostics;
using System.Threading;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    /// <summary>
    /// Secure manager for event wait handles.
    /// </summary>
    /// <remarks>
    /// Defines the credentials and access rules established for the wait handle.
    /// </remarks>
    public class SecureEventWaitHandle : IDisposable
    {
        #region Logging
        private static string LogTag = "[SecureEventWaitHandle]";
        #endregion

        /// <summary>
        /// This is null when opening or creating the handle failed, or after Dispose. Every member
        /// that uses it then throws InvalidOperationException, so callers should check IsAvailable
        /// first.
        /// </summary>
        private EventWaitHandle waitHandle;

        private readonly ILogger logger;

        /// <summary>
        /// Initializes a new instance of the <see cref="SecureEventWaitHandle"/> class wrapping the given event wait handle.
        /// </summary>
        /// <param name="ewh">EventWaitHandle to be managed.</param>
        public SecureEventWaitHandle(EventWaitHandle ewh, ILogger logger)
        {
            // A null handle is accepted and yields an instance whose IsAvailable is false. This
            // instance disposes the handle it is given.
            this.waitHandle = ewh;
            this.logger = logger;
        }

        /// <summary>
        /// Destructs the instance.
        /// </summary>
        ~SecureEventWaitHandle() // finalizer
        {
            // Simply call Dispose(false).
            this.Dispose(false);
        }

        /// <summary>
        /// Dispose the WaitHandle
        /// </summary>
        public void Dispose()
        {
            // Dispose of the managed and unmanaged resources.
            this.Dispose(true);

            // Tell the GC that the Finalize process no longer needs
            // to be run for this object.
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Dispose the WaitHandle
        /// </summary>
        /// <param name="disposing">Whether to dispose the wait handle</param>
        protected virtual void Dispose(bool disposing)
        {
            // The handle is released only on the explicit Dispose path. The finalizer passes false
            // and leaves the EventWaitHandle to its own SafeHandle finalization. Nulling the field
            // makes repeated Dispose calls harmless.
            if (disposing && (this.waitHandle != null))
            {
                this.waitHandle.Dispose();
                this.waitHandle = null;
            }
        }

        /// <summary>
        /// Gets whether the WaitHandle is available or not.
        /// </summary>
        public bool IsAvailable
        {
            get { return (this.waitHandle != null); }
        }

        /// <summary>
        /// Gets the EventWaitHandle
        /// </summary>
        public WaitHandle WaitHandle
        {
            get
            {
                if (this.waitHandle == null)
                {
                    // This logs at Trace level, while Set, Reset and the WaitOne overloads log the
                    // same misuse at Error level.
                    this.logger.Trace(LogTag + " WaitHandle: Invalid use of null event wait handle.");
                    throw new InvalidOperationException("Attempted to reference null WaitHandle.");
                }

                return this.waitHandle;
            }
        }

        /// <summary>
        /// Sets the state of the event to signaled, allowing one or more waiting threads to proceed.
        /// </summary>
        public bool Set()
        {
            if (this.waitHandle == null)
            {
                this.logger.Error(LogTag + " Set: Invalid use of null event wait handle.");
                throw new InvalidOperationException("Attempted to set null WaitHandle.");
            }

            // The result comes from the underlying event; true means the event was signaled.
            return this.waitHandle.Set();
        }

        /// <summary>
        /// Sets the state of the event to nonsignaled, causing threads to block.
        /// </summary>
        public bool Reset()
        {
            if (this.waitHandle == null)
            {
                this.logger.Error(LogTag + " Reset: Invalid use of null event wait handle.");
                throw new InvalidOperationException("Attempted to reset null WaitHandle.");
            }

            // After a reset, waiters block until the next Set.
            return this.waitHandle.Reset();
        }

        /// <summary>
        /// Blocks the current thread until the current <see cref="T:System.Threading.WaitHandle"/> receives a signal.
        /// </summary>
        public bool WaitOne()
        {
            if (this.waitHandle == null)
            {
                this.logger.Error(LogTag + " WaitOne: Invalid use of null event wait handle.");
                throw new InvalidOperationException("Attempted to wait on null WaitHandle.");
            }

            // This overload has no timeout and blocks until the event is signaled.
            return this.waitHandle.WaitOne();
        }

        /// <summary>
        /// Blocks the current thread until the current WaitHandle receives a signal, using a 32-bit signed integer to measure the time interval.
        /// </summary>
        /// <param name="millisecondsTimeout">The number of milliseconds to wait, or <see cref="F:System.Threading.Timeout.Infinite"/> (-1) to wait indefinitely. </param>
        public bool WaitOne(int millisecondsTimeout)
        {
            if (this.waitHandle == null)
            {
                this.logger.Error(LogTag + " WaitOne: Invalid use of null event wait handle.");
                throw new InvalidOperationException("Attempted to wait on null WaitHandle.");
            }

            // Returns false when the timeout elapses before a signal arrives. A value of -1 waits
            // indefinitely.
            return this.waitHandle.WaitOne(millisecondsTimeout);
        }

        /// <summary>
        /// Blocks the current thread until the current instance receives a signal, using a <see cref="T:System.TimeSpan"/> to measure the time interval.
        /// </summary>
        public bool WaitOne(TimeSpan timeout)
        {
            if (this.waitHandle == null)
            {
                this.logger.Error(LogTag + " WaitOne: Invalid use of null event wait handle.");
                throw new InvalidOperationException("Attempted to wait on null WaitHandle.");
            }

            // Returns false if the timeout passes without a signal.
            return this.waitHandle.WaitOne(timeout);
        }

        /// <summary>
        /// Blocks the current thread until the current <see cref="T:System.Threading.WaitHandle"/> receives a signal, using a 32-bit signed integer to measure the time interval and specifying whether to exit the synchronization domain before the wait.
        /// </summary>
        public bool WaitOne(int millisecondsTimeout, bool exitContext)
        {
            if (this.waitHandle == null)
            {
                this.logger.Error(LogTag + " WaitOne: Invalid use of null event wait handle.");
                throw new InvalidOperationException("Attempted to wait on null WaitHandle.");
            }

            return this.waitHandle.WaitOne(millisecondsTimeout, exitContext);
        }

        /// <summary>
        /// Blocks the current thread until the current instance receives a signal, using a <see cref="T:System.TimeSpan"/> to measure the time interval and specifying whether to exit the synchronization domain before the wait.
        /// </summary>
        public bool WaitOne(TimeSpan timeout, bool exitContext)
        {
            if (this.waitHandle == null)
            {
                this.logger.Error(LogTag + " WaitOne: Invalid use of null event wait handle.");
                throw new InvalidOperationException("Attempted to wait on null WaitHandle.");
            }

            return this.waitHandle.WaitOne(timeout, exitContext);
        }
    }
}
