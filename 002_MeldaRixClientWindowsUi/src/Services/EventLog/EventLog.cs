/*
 * Plain record for one event read from a Windows event log, filled by EventLogService.ReadLogs.
 */
using System;
using System.Diagnostics.Eventing.Reader;

namespace MeldaRix.Client.Windows.Ui.Services.EventLog
{
    public class EventLog
    {
        public string LogName { get; set; }
        public int EventId { get; set; }
        public StandardEventLevel EventLevel { get; set; }
        public string ProviderName { get; set; }
        public string Description { get; set; }
        public DateTime CreationTime { get; set; }
    }
}
