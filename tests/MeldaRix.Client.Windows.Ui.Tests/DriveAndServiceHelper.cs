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
