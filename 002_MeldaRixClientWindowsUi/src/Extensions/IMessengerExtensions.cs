using System;
using GalaSoft.MvvmLight.Messaging;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    /// <summary>
    /// Add opt-in extensions for <see cref="IMessenger" />.
    /// </summary>
    public static class IMessengerExtensions
    {
        #region Opt-in Extensions
        /// <summary>
        /// Delivers each message on the UI thread; the null token and false mean no token filter
        /// and exact message type only. The wrapping handler is kept alive until the recipient
        /// unregisters, since nothing else holds it.
        /// </summary>
        public static void TryRegisterOnUIThread<TMessage>(this IMessenger messenger, object recipient, Action<TMessage> action) 
            => messenger.Register<TMessage>(recipient, null, false, message => OnUIThread(action, message), true);

        private static void OnUIThread<TMessage>(Action<TMessage> action, TMessage message)
        {
            Ioc.DispatcherService.CheckBeginInvokeOnUI(() => action(message));
        }
        #endregion
    }
}
