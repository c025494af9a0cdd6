/*
 * Plain data holder pairing error detail text with the time the error happened.
 */
using System;

namespace MeldaRix.Client.Windows.Ui.Services.AppCrash
{
    public class CfWinEventViewerError
    {
        public string Details { get; set; }
        public DateTime ErrorTime { get; set; }
    }
}
