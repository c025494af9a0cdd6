/*
 * Shows a tray notification asking the user to sign in when the drive is mounted, the network is
 * available and actions are pending, but no user is authenticated. Three sources can trigger a
 * reminder: a repeating timer, app-state changes and changes in the remote action queue count. All
 * of them go through RemindIfNeeded, which serializes them with a lock. A reminder that falls
 * within the ignore interval of the last one is suppressed, and each reminder that is shown
 * restarts the timer, so the next periodic one is a full period away. Start reads the settings and
 * hooks the events once; any later call returns immediately.
 */
using GalaSoft.MvvmLight.Messaging;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Cbfs.RemoteAction;
using MeldaRix.Client.Windows.Cbfs.Services;
using MeldaRix.Client.Windows.Ui.Messages;
using MeldaRix.Client.Windows.Ui.Resources;
using System;
using System.Timers;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class LoginReminder : ILoginReminder
    {
        private const string LogTag = "[LoginReminder]";
        private readonly IMessenger messenger;
        private readonly IRemoteActionQueue remoteActionQueue;
        private readonly IAppStateMaintainer appStateMaintainer;
        private readonly ILoginReminderSettings loginReminderSettings;
        private readonly ILogger logger;
        /// <summary>
        /// Guards lastReminderTime and the timer restart, because the timer's Elapsed handler runs
        /// on a pool thread while the state and queue events may arrive on other threads.
        /// </summary>
        private readonly object remindIfNeededLock = new object();

        private bool started;
        /// <summary>
        /// Starts as DateTime.MinValue, so the first qualifying trigger is never inside the ignore
        /// interval.
        /// </summary>
        private DateTime lastReminderTime;
        private Timer reminderTimer;
        private TimeSpan ignoreReminderInterval;

        public LoginReminder(IAppStateMaintainer appStateMaintainer, 
                             IRemoteActionQueue remoteActionQueue, 
                             IMessenger messenger,
                             ILoginReminderSettings loginReminderSettings,
                             ILogger logger)
        {
            this.appStateMaintainer = appStateMaintainer;
            this.messenger = messenger;
            this.remoteActionQueue = remoteActionQueue;
            this.loginReminderSettings = loginReminderSettings;
            this.logger = logger;
        }

        public void Start()
        {
            if (started)
            {
                return;
            }

            ignoreReminderInterval = loginReminderSettings.GetIgnoreReminderInterval();
            var reminderFrequency = loginReminderSettings.GetReminderFrequency();
            SetupReminderTimer(reminderFrequency);
            RegisterEventHandlers();
            started = true;
            
            logger.Info($"{LogTag} - started with ignoreReminderInterval: {ignoreReminderInterval} & reminderFrequency: {reminderFrequency}");
        }

        private void SetupReminderTimer(TimeSpan reminderFrequency)
        {
            // A zero frequency means no timer is created, so reminders come only from state and
            // queue events; ResetTimer then does nothing.
            if (reminderFrequency.Equals(TimeSpan.Zero))
            {
                return;
            }

            reminderTimer = new Timer
            {
                Interval = reminderFrequency.TotalMilliseconds,
                AutoReset = true,
                Enabled = true
            };
            // The state is read fresh on each tick rather than captured, so a tick after sign-in
            // finds UserAuthenticated set and shows nothing.
            reminderTimer.Elapsed += (sender, args) => RemindIfNeeded(appStateMaintainer.GetAppState());
        }

        private void RegisterEventHandlers()
        {
            appStateMaintainer.AppStateChanged += AppStateChanged;
            remoteActionQueue.ActionCountChanged += ActionCountChanged;
        }

        private void AppStateChanged(object sender, Cbfs.Services.AppStatesEventArgs e)
        {
            // Leaving the reminder state clears lastReminderTime, so the next entry into that
            // state reminds at once. A change from one reminder state to another does nothing, and
            // any change out of a non-reminder state is checked for the new state.
            if (IsReminderAppState(e.PreviousAppState))
            {
                if (!IsReminderAppState(e.CurrentAppState))
                {
                    lastReminderTime = new DateTime();
                }
            }
            else
            {
                RemindIfNeeded(e.CurrentAppState);
            }
        }

        private void ActionCountChanged(object sender, int actionCount)
        {
            // A count below one means the queue is empty, so nothing is checked.
            if (actionCount < 1)
            {
                return;
            }

            RemindIfNeeded(appStateMaintainer.GetAppState()); // If count is 0 then the queue is empty and we don't care about the app state
        }

        private void RemindIfNeeded(Cbfs.Enums.AppState currentAppState)
        {
            lock (remindIfNeededLock)
            {
                if (IgnoreReminder() || !IsReminderAppState(currentAppState))
                {
                    return;
                }

                logger.Info($"{LogTag} - Reminding user");
                Remind();
                lastReminderTime = DateTime.Now;
                ResetTimer();
            }
        }

        /// <summary>
        /// With the 2-minute interval: a reminder at 10:00:00 and a trigger at 10:01:30 give 1.5
        /// minutes, which is less than 2, so the second is skipped.
        /// </summary>
        private bool IgnoreReminder() => DateTime.Now - lastReminderTime < ignoreReminderInterval;

        /// <summary>
        /// HasFlag with the OR-ed value is true only when all three bits are set; the state also
        /// must not include UserAuthenticated.
        /// </summary>
        private bool IsReminderAppState(Cbfs.Enums.AppState appState) => appState.HasFlag(Cbfs.Enums.AppState.DriveMounted | Cbfs.Enums.AppState.NetworkAvailable | Cbfs.Enums.AppState.HasPendingActions) &&
                                                                    !appState.HasFlag(Cbfs.Enums.AppState.UserAuthenticated);

        private void Remind()
        {
            messenger.Send(new ShowSystemTrayMessage(AppResources.Login_Reminder_Message, AppResources.Login_Reminder_Title));
        }

        private void ResetTimer()
        {
            // Stop followed by Start makes System.Timers.Timer count its interval again from now.
            if (reminderTimer is not null)
            {
                reminderTimer.Stop();
                reminderTimer.Start();
            }
        }
    }
}
