/*
 * Wraps a TaskbarIcon behind ITaskbarIconHelper. The tooltip, the icon and the balloon-click event
 * are forwarded directly to the wrapped icon, and balloon tips are shown using that icon.
 */
using System.Windows;
using Hardcodet.Wpf.TaskbarNotification;

namespace MeldaRix.Client.Windows.Ui.Helpers
{
    public class TaskbarIconHelper : ITaskbarIconHelper
    {
        private readonly TaskbarIcon taskbarIcon;

        public string ToolTipText
        {
            get
            {
                return this.taskbarIcon.ToolTipText.ToString();
            }
            set
            {
                this.taskbarIcon.ToolTipText = value;
            }
        }

        public System.Drawing.Icon Icon
        {
            get
            {
                return this.taskbarIcon.Icon;
            }
            set
            {
                this.taskbarIcon.Icon = value;
            }
        }

        public TaskbarIconHelper(TaskbarIcon taskbarIcon)
        {
            this.taskbarIcon = taskbarIcon;
        }

        public void ClosePopup()
        {
            // TrayPopupResolved is null when the tray icon has no popup, in which case closing
            // does nothing.
            if (this.taskbarIcon.TrayPopupResolved != null)
            {
                this.taskbarIcon.TrayPopupResolved.IsOpen = false;
            }
        }

        /// <summary>
        /// Handlers are attached to the wrapped icon itself, so removing them through this helper
        /// detaches them there as well.
        /// </summary>
        public event RoutedEventHandler TrayBalloonTipClicked
        {
            add => this.taskbarIcon.TrayBalloonTipClicked += value;
            remove => this.taskbarIcon.TrayBalloonTipClicked -= value;
        }

        public void ShowBalloonTip(string title, string message)
        {
            // The balloon uses whatever Icon is currently set on the tray icon.
            this.taskbarIcon.ShowBalloonTip(title, message, this.Icon, true);
        }
    }
}
