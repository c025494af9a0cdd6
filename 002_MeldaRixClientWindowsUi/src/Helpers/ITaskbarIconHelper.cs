/*
 * Controls the taskbar icon: its tooltip text, icon image, balloon tips and closing its popup. An
 * event fires when a balloon tip is clicked.
 */
#region

using System.Drawing;
using System.Windows;

#endregion

namespace MeldaRix.Client.Windows.Ui.Helpers
{

    public interface ITaskbarIconHelper
    {
        string ToolTipText { get; set; }

        Icon Icon { get; set; }

        event RoutedEventHandler TrayBalloonTipClicked;

        void ShowBalloonTip(string title, string message);

        void ClosePopup();
    }
}
