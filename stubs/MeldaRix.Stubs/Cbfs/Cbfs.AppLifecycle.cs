// Stand-in for the product's sync engine and drive (MeldaRix.Client.Windows.Cbfs.AppLifecycle), which is not in this repo.
using System;
using System.ComponentModel;

namespace MeldaRix.Client.Windows.Cbfs.AppLifecycle
{
    public class ExceptionEventArgs : EventArgs
    {
        public ExceptionEventArgs(Exception exception)
        {
            Exception = exception;
        }

        public Exception Exception { get; }

        public bool Handled { get; set; }
    }

    /// <summary>The Windows session is ending; a handler may ask to cancel.</summary>
    public class SessionCancelEventArgs : CancelEventArgs
    {
    }

    /// <summary>The app's lifecycle events.</summary>
    public interface IAppEventNotifier
    {
        event EventHandler ApplicationActivated;

        event EventHandler ApplicationClosing;

        event EventHandler ApplicationDeactivated;

        event EventHandler ApplicationLaunching;

        event EventHandler<ExceptionEventArgs> ApplicationUnhandledException;

        event EventHandler<SessionCancelEventArgs> SessionIsEnding;
    }
}
