/*
 * Supplies LoginReminder's timing: a fixed two-minute window in which repeat reminders are
 * ignored, and a reminder frequency read from app config under LoginReminderFrequencyInHours. A
 * configured value is clamped to 1 through 12 hours, and 2 hours is used when the key cannot be
 * read as an int.
 */
using MeldaRix.Client.Windows.Ui.Settings;
using System;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class LoginReminderSettings : ILoginReminderSettings
    {
        public const int IgnoreReminderIntervalInMinutes = 2;
        public const int MinmumReminderFrequencyInHours = 1;
        public const int MaximumReminderFrequencyInHours = 12;
        public const int DefaultReminderFrequencyInHours = 2;
        private const string LoginReminderFrequencyInHoursKey = "LoginReminderFrequencyInHours";
        private readonly IAppConfigSettingsProvider appConfigSettingsProvider;

        public LoginReminderSettings(IAppConfigSettingsProvider appConfigSettingsProvider)
        {
            this.appConfigSettingsProvider = appConfigSettingsProvider;
        }

        public TimeSpan GetReminderFrequency()
        {
            return TimeSpan.FromHours(GetReminderFrequencyInHours());
        }

        public TimeSpan GetIgnoreReminderInterval()
        {
            return TimeSpan.FromMinutes(IgnoreReminderIntervalInMinutes);
        }

        /// <summary>
        /// Examples: a configured 0 gives 1, 24 gives 12, 5 stays 5, and a missing key gives 2. The
        /// result is never zero, so the reminder timer is always created from this source.
        /// </summary>
        private int GetReminderFrequencyInHours()
        {
            if (appConfigSettingsProvider.TryGetValue<int>(LoginReminderFrequencyInHoursKey, out var reminderFrequencyInHours))
            {
                if (reminderFrequencyInHours < MinmumReminderFrequencyInHours)
                {
                    return MinmumReminderFrequencyInHours;
                }

                if (reminderFrequencyInHours > MaximumReminderFrequencyInHours)
                {
                    return MaximumReminderFrequencyInHours;
                }

                return reminderFrequencyInHours;
            }

            return DefaultReminderFrequencyInHours;
        }
    }
}
