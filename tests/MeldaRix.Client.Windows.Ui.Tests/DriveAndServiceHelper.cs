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
                    Ioc.Setup(new Notifier());
                }

                // The calling test's thread stands for the UI thread (no dispatcher loop runs here).
                typeof(MeldaRix.Client.Windows.Ui.Services.UIDispatcherService).GetField("dispatcher", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)
                    .SetValue(Ioc.DispatcherService, Type.GetType("System.Windows.Threading.Dispatcher, WindowsBase").GetProperty("CurrentDispatcher").GetValue(null));
                return Ioc.ServiceLocator;
            }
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
