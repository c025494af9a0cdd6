/*
 * Event arguments that carry one received string in Data.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.IPC
{
    public class DataReceivedEventArgs : EventArgs
    {
        public string Data { get; set; }   
    }
}
