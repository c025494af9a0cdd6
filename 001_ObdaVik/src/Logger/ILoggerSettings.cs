/*
 * Logging settings: event level, file name prefix, log and update-log folders, and size and count
 * limits for log files.
 */
using Serilog.Events;

namespace ObdaVik.Logger
{
    public interface ILoggerSettings
    {
        LogEventLevel LogLevel { get; }

        string LogFileNamePrefix { get; }

        string LogFolder { get; }

        string UpdateLogFolder { get; }

        long MaxLogFileSizeBytes { get; }

        int MaxLogFileCount { get; }
    }
}
