/*
 * Shows desktop notifications either as toast notifications through the toolkit's
 * ToastNotificationManagerCompat or as taskbar balloon tips, chosen on each ShowNotification call
 * by the "use-toast-notifications" flag. A toast click action is stored in a concurrent dictionary
 * under a new GUID that is attached as the toast's argument; when a toast activates the app, the
 * handler hooked up in ListenForActivation removes that entry and runs the action on the UI
 * thread. A balloon click action is instead attached to the tray icon's click event, and
 * balloonClickHandler keeps at most one such handler attached. The public toast calls catch and
 * log exceptions rather than throw them.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Windows;
using Obrotro.ContentCollaboration.Libraries.FluentFlags;
using Microsoft.Toolkit.Uwp.Notifications;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Core.Services;
using MeldaRix.Client.Windows.Ui.Helpers;

namespace MeldaRix.Client.Windows.Ui.Notifications
{
    public class NotificationManagerWrapper : INotificationManagerWrapper
    {
        private static readonly string LogTag = "[NotificationManagerWrapper]";

        private readonly IUIDispatcherService dispatcherService;

        private readonly FeatureFlag<bool> featureFlag;

        /// <summary>
        /// Keyed by the GUID string sent as the toast argument. An entry is removed only when its
        /// toast activates the app, so actions of toasts that are never clicked stay here.
        /// </summary>
        private readonly ConcurrentDictionary<string, Action> clickHandlers = new ConcurrentDictionary<string, Action>();

        private readonly ITaskbarIconHelper taskBarIconHelper;

        /// <summary>
        /// Click action of the most recent balloon tip, if it is still attached.
        /// </summary>
        private RoutedEventHandler balloonClickHandler;

        private readonly ILogger logger;

        public NotificationManagerWrapper(IUIDispatcherService dispatcherService, IReadOnlyFlagRegistry<string> flagRegistry, ITaskbarIconHelper taskBarIconHelper, ILogger logger)
        {
            this.dispatcherService = dispatcherService;
            // The flag object is fetched once here, but its Execute result is read anew on every
            // ShowNotification call.
            featureFlag = flagRegistry.Get<FeatureFlag<bool>>("use-toast-notifications");
            this.taskBarIconHelper = taskBarIconHelper;
            this.logger = logger;
        }

        public void ListenForActivation()
        {
            try
            {
#pragma warning disable CS0618 // Type or member is obsolete
                // Only this subscription removes and runs stored toast actions, so without a call
                // to ListenForActivation clickHandlers only grows.
                ToastNotificationManagerCompat.OnActivated += ToastNotificationManagerCompat_OnActivated;
#pragma warning restore CS0618 // Type or member is obsolete
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Adding event handler threw exception");
            }
        }

        public bool WasCurrentProcessToastActivated()
        {
            var appActivated = false;
            try
            {
                // If the toolkit call throws, the error is logged and false is returned.
                appActivated = ToastNotificationManagerCompat.WasCurrentProcessToastActivated();
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} WasCurrentProcessToastActivated threw exception");
            }

            return appActivated;
        }

        public void ClearNotifications()
        {
            try
            {
                ToastNotificationManagerCompat.History.Clear();
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Clearing notification history threw exception");
            }
        }

        public void Uninstall()
        {
            try
            {
                ToastNotificationManagerCompat.Uninstall();
            }
            catch (Exception ex)
            {
                logger.Error(ex, $"{LogTag} Uninstalling notifications threw exception");
            }
        }

        public void ShowNotification(string title, string message)
        {
            if (featureFlag.Execute())
            {
                try
                {
                    CreateContentBuilder(title, message).Show();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"{LogTag} Showing toast notification threw exception");
                }
            }
            else
            {
                // Delegate to TaskBarIconHelper
                ReplaceBalloonClickHandler(null);
                // Clearing the stored handler first means a click on this plain balloon cannot run
                // the action of an earlier, unclicked balloon.
                taskBarIconHelper.ShowBalloonTip(title, message);
            }
        }

        public void ShowNotification(string title, string message, Action clickHandler)
        {
            if (featureFlag.Execute())
            {
                string id = null;
                if (clickHandler != null)
                {
                    // A fresh GUID per toast gives each click action its own key, so two toasts
                    // shown close together never overwrite each other's action.
                    id = Guid.NewGuid().ToString();
                    clickHandlers.AddOrUpdate(id, clickHandler, (s, a) => clickHandler);
                }

                try
                {
                    // When clickHandler is null, id stays null and CreateContentBuilder adds no
                    // argument to the toast.
                    CreateContentBuilder(title, message, id).Show();
                }
                catch (Exception ex)
                {
                    logger.Error(ex, $"{LogTag} Showing toast notification with handler threw exception");
                }
            }
            else
            {
                RoutedEventHandler handler = null;
                if (clickHandler != null)
                {
                    handler = (sender, args) =>
                    {
                        // CompareExchange clears the field only if it still holds this handler, so
                        // a newer balloon's handler set in the meantime is not wiped out.
                        Interlocked.CompareExchange(ref balloonClickHandler, null, handler);
                        taskBarIconHelper.TrayBalloonTipClicked -= handler;
                        // The event may be raised off the UI thread, so the action is marshalled
                        // to it through the dispatcher service.
                        dispatcherService.CheckBeginInvokeOnUI(() => clickHandler?.Invoke());
                    };
                    taskBarIconHelper.TrayBalloonTipClicked += handler;
                }

                // A handler left from an earlier balloon tip that was never clicked is detached here.
                ReplaceBalloonClickHandler(handler);
                taskBarIconHelper.ShowBalloonTip(title, message);
            }
        }

        private void ToastNotificationManagerCompat_OnActivated(ToastNotificationActivatedEventArgsCompat e)
        {
            // TryRemove both finds and deletes the action, so it runs at most once; a repeated or
            // unknown argument does nothing.
            if (clickHandlers.TryRemove(e.Argument, out var handler))
            {
                if (handler != null)
                {
                    dispatcherService.CheckBeginInvokeOnUI(() => handler?.Invoke());
                }
            }
        }

        private void ReplaceBalloonClickHandler(RoutedEventHandler next)
        {
            // The atomic swap hands a given previous handler to only one caller, so it is
            // unsubscribed exactly once even under concurrent calls.
            var previous = Interlocked.Exchange(ref balloonClickHandler, next);
            if (previous != null)
            {
                taskBarIconHelper.TrayBalloonTipClicked -= previous;
            }
        }

        private ToastContentBuilder CreateContentBuilder(string title, string message, string id = null)
        {
            var builder = new ToastContentBuilder()
                .AddText(title)
                .AddText(message);

            // Toasts without a click action get no argument, so their activation matches no
            // dictionary key.
            if (!string.IsNullOrEmpty(id))
            {
                builder.AddArgument(id);
            }

            return builder;
        }
    }
}
