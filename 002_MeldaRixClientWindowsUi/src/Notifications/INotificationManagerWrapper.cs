/*
 * Wraps desktop notifications. It shows them with or without a click callback, clears them and
 * listens for activation. It also uninstalls and checks whether a notification launched this
 * process.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Notifications
{
    public interface INotificationManagerWrapper
    {
        void ClearNotifications();

        void ListenForActivation();

        void ShowNotification(string title, string message);

        void ShowNotification(string title, string message, Action clickHandler);

        void Uninstall();

        bool WasCurrentProcessToastActivated();
    }
}
