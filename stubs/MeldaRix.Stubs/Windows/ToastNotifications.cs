// Stand-in for the Windows Community Toolkit notifications library (Microsoft.Toolkit.Uwp.Notifications), which needs Windows SDK contracts that no package serves here.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    /// <summary>
    /// Builds a toast from text lines and launch arguments and shows it.
    /// </summary>
    public class ToastContentBuilder
    {
        private readonly List<string> texts = new List<string>();
        private readonly List<string> arguments = new List<string>();

        public ToastContentBuilder AddText(string text)
        {
            this.texts.Add(text ?? string.Empty);
            return this;
        }

        /// <summary>
        /// Adds a launch argument; it comes back as the activation argument when the toast is
        /// clicked.
        /// </summary>
        public ToastContentBuilder AddArgument(string key)
        {
            if (string.IsNullOrEmpty(key))
            {
                throw new ArgumentException("An argument key is required.", nameof(key));
            }

            this.arguments.Add(key);
            return this;
        }

        public void Show()
        {
            ToastNotificationManagerCompat.History.Add(new ToastNotificationRecord(this.texts.ToArray(), string.Join(";", this.arguments)));
        }
    }

    /// <summary>
    /// A toast that was shown and is still in the notification history.
    /// </summary>
    public sealed class ToastNotificationRecord
    {
        internal ToastNotificationRecord(IReadOnlyList<string> texts, string argument)
        {
            this.Texts = texts;
            this.Argument = argument;
        }

        public IReadOnlyList<string> Texts { get; }

        public string Argument { get; }
    }

    /// <summary>
    /// The application's shown toasts.
    /// </summary>
    public sealed class ToastNotificationHistoryCompat
    {
        private readonly List<ToastNotificationRecord> shown = new List<ToastNotificationRecord>();

        internal void Add(ToastNotificationRecord record)
        {
            lock (this.shown)
            {
                this.shown.Add(record);
            }
        }

        public void Clear()
        {
            lock (this.shown)
            {
                this.shown.Clear();
            }
        }
    }

    /// <summary>
    /// What a click on a toast passes back to the application.
    /// </summary>
    public class ToastNotificationActivatedEventArgsCompat
    {
        public ToastNotificationActivatedEventArgsCompat(string argument)
        {
            this.Argument = argument ?? string.Empty;
        }

        public string Argument { get; }
    }

    public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

    /// <summary>
    /// Registration of the application with the notification platform.
    /// </summary>
    public static class ToastNotificationManagerCompat
    {
        /// <summary>
        /// The command-line switch with which the platform starts an application for a toast click.
        /// </summary>
        private const string ToastActivatedLaunchArg = "-ToastActivated";

        public static ToastNotificationHistoryCompat History { get; private set; } = new ToastNotificationHistoryCompat();

        public static event OnActivated OnActivated;

        /// <summary>
        /// True when this process was started by a click on one of its toasts.
        /// </summary>
        public static bool WasCurrentProcessToastActivated()
        {
            return Environment.GetCommandLineArgs().Skip(1).Any(a => string.Equals(a, ToastActivatedLaunchArg, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Removes the application's toasts and activation handlers.
        /// </summary>
        public static void Uninstall()
        {
            History.Clear();
            OnActivated = null;
        }

        /// <summary>
        /// Delivers a toast click to the application's handlers.
        /// </summary>
        internal static void RaiseActivated(string argument)
        {
            OnActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat(argument));
        }
    }
}
