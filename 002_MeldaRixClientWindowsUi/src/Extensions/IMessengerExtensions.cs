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
        /// The fourth argument asks MvvmLight to deliver on the UI thread; the null token and false
        /// mean no token filter and exact message type only.
        /// </summary>
        public static void TryRegisterOnUIThread<TMessage>(this IMessenger messenger, object recipient, Action<TMessage> action) 
            => messenger.Register<TMessage>(recipient, null, false, true, action);
        #endregion
    }
}
