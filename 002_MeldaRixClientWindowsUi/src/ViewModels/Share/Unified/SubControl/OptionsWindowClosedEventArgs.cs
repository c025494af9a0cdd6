using System;

namespace MeldaRix.Client.Windows.Ui.ViewModels.Share.Unified.SubControl
{
    /// <summary>
    /// Arguments for the event raised when an options window is closed
    /// </summary>
    public class OptionsWindowClosedEventArgs : EventArgs
    {
        /// <summary>
        /// Whether the options were updated
        /// </summary>
        public bool OptionsUpdated { get; set; }
    }
}
