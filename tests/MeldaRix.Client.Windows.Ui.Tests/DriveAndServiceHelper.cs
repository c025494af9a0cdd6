using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;
using GalaSoft.MvvmLight.Ioc;
using MeldaRix.Client.Windows.Cbfs.AppLifecycle;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    /// <summary>The client's container, composed once as Ioc.Setup composes it at start.</summary>
    internal static class DriveAndServiceHelper
    {
        private static readonly object Gate = new object();

        public static SimpleIoc Container()
        {
            lock (Gate)
            {
                if (Ioc.ServiceLocator == null)
                {
                    Setup(new Notifier());
                }

                // The calling test's thread stands for the UI thread (no dispatcher loop runs here).
                typeof(MeldaRix.Client.Windows.Ui.Services.UIDispatcherService).GetField("dispatcher", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(Ioc.DispatcherService, Type.GetType("System.Windows.Threading.Dispatcher, WindowsBase").GetProperty("CurrentDispatcher").GetValue(null));
                return Ioc.ServiceLocator;
            }
        }

        /// <summary>
        /// Runs the step on the calling thread, the UI thread, with a loop like the dispatcher's: what the step
        /// awaits comes back to this thread, as it does in the app, until the step is done.
        /// </summary>
        public static T OnUiThread<T>(Func<Task<T>> step)
        {
            var previous = SynchronizationContext.Current;
            var loop = new UiLoop();
            SynchronizationContext.SetSynchronizationContext(loop);
            try
            {
                var task = step();
                task.ContinueWith(_ => loop.Queue.CompleteAdding(), TaskScheduler.Default);
                foreach (var work in loop.Queue.GetConsumingEnumerable())
                {
                    work();
                }

                return task.GetAwaiter().GetResult();
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
            }
        }

        public static void OnUiThread(Func<Task> step) => OnUiThread(async () => { await step(); return true; });

        /// <summary>
        /// Ioc.Setup, after the faulted tasks of earlier tests are finalized. The reporting service that Setup
        /// builds subscribes to TaskScheduler.UnobservedTaskException while the container holds its lock, and an
        /// earlier container's handler, which the finalizer runs under the scheduler's lock, resolves from the
        /// container: without this the two can wait on each other.
        /// </summary>
        public static void Setup(IAppEventNotifier notifier)
        {
            GC.Collect();
            GC.WaitForPendingFinalizers();
            Ioc.Setup(notifier);
        }

        /// <summary>The UI thread's queue; what comes back once the step is done runs on the thread pool.</summary>
        private sealed class UiLoop : SynchronizationContext
        {
            public readonly BlockingCollection<Action> Queue = new BlockingCollection<Action>();

            public override void Post(SendOrPostCallback d, object state)
            {
                try
                {
                    Queue.Add(() => d(state));
                }
                catch (InvalidOperationException)
                {
                    ThreadPool.QueueUserWorkItem(_ => d(state));
                }
            }

            public override SynchronizationContext CreateCopy() => this;
        }

        private sealed class Notifier : IAppEventNotifier
        {
            public event EventHandler ApplicationActivated { add { } remove { } }
            public event EventHandler ApplicationClosing { add { } remove { } }
            public event EventHandler ApplicationDeactivated { add { } remove { } }
            public event EventHandler ApplicationLaunching { add { } remove { } }
            public event EventHandler<ExceptionEventArgs> ApplicationUnhandledException { add { } remove { } }
            public event EventHandler<SessionCancelEventArgs> SessionIsEnding { add { } remove { } }
        }
    }
}
