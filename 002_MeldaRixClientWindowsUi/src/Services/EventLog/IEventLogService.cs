/*
 * Reads entries from a named Windows event log that are no older than a time span, filtered by
 * EventSource flags and standard event levels.
 */
#region

using System;
using System.Collections.Generic;
using System.Diagnostics.Eventing.Reader;

#endregion

namespace MeldaRix.Client.Windows.Ui.Services.EventLog
{
    public interface IEventLogService
    {
        IEnumerable<global::MeldaRix.Client.Windows.Ui.Services.EventLog.EventLog> ReadLogs(
            string logName,
            TimeSpan howOld,
            EventSource eventSources,
            StandardEventLevel[] eventLevels);
    }
}
