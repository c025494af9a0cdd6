using System;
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
