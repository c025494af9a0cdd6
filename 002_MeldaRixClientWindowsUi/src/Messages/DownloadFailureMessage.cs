/*
 * Reports a download failure as a reason value plus an optional exception; Exception stays null
 * when none is passed.
 */
using System;
using MeldaRix.Client.Windows.Ui.Enums;

namespace MeldaRix.Client.Windows.Ui.Messages
{
    public class DownloadFailureMessage
    {
        public readonly DownloadFailureReason Reason;

        public readonly Exception Exception;

        public DownloadFailureMessage(DownloadFailureReason reason, Exception ex = null)
        {
            Reason = reason;
            Exception = ex;
        }
    }
}
