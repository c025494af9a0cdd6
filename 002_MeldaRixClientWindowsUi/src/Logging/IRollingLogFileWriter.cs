/*
 * Writes batches of Serilog events to a rolling log file, and disposing it releases the writer.
 */
using System;
using Serilog.Events;

namespace MeldaRix.Client.Windows.Ui.Logging
{
    public interface IRollingLogFileWriter : IDisposable
    {
        void WriteMessageToLogFile(LogEvent[] logEvents);
    }
}
