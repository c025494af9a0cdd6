/*
 * A login reminder that has a Start call. Its settings give the reminder frequency and how long to
 * wait after a reminder is ignored.
 */
#region

using System;
using System.Net.Http;
using MeldaRix.Client.Windows.Ui.Helpers;

#endregion

namespace MeldaRix.Client.Windows.Ui.Services
{
    public interface ILoginReminder
    {
        void Start();
    }

    public interface ILoginReminderSettings
    {
        TimeSpan GetReminderFrequency();
        TimeSpan GetIgnoreReminderInterval();
    }
}
