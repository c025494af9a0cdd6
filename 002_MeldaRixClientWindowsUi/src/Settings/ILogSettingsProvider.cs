/*
 * Exposes read-only log settings: the level, the maximum file size in megabytes, the counts of zip
 * and log files, the path, and the file name prefix.
 */
using MeldaRix.Api.Client.Logging;


namespace MeldaRix.Client.Windows.Ui.Settings
{
    public interface ILogSettingsProvider
    {
        LogLevel LogLevel { get; }
        int MaxFileLogSizeMB { get; }
        int MaxNumZipFiles { get; }
        int MaxLogFiles { get; }
        string Path { get; }
        string LogFileNamePrefix { get; }
    }
}
