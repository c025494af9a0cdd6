/*
 * Translates between the API client's LogLevel flag mask and Serilog's single LogEventLevel;
 * ToLogLevel expands a minimum level into a mask of that level and every more severe one, and
 * ToSerilog collapses a mask back to its least severe set flag.
 */
using Serilog.Events;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.Extensions
{
    public static class LogLevelExtensions
    {
        public static LogEventLevel ToSerilog(this LogLevel level)
        {
            // Flags are tested from least to most severe, so a mask returns its lowest level:
            // Warn|Error|Fatal gives Warning, and ToLogLevel(Debug) round-trips back to Debug.
            if (level.HasFlag(LogLevel.Trace))
            {
                return LogEventLevel.Verbose;
            }

            if (level.HasFlag(LogLevel.Debug))
            {
                return LogEventLevel.Debug;
            }

            if (level.HasFlag(LogLevel.Info))
            {
                return LogEventLevel.Information;
            }

            if (level.HasFlag(LogLevel.Warn))
            {
                return LogEventLevel.Warning;
            }

            if (level.HasFlag(LogLevel.Error))
            {
                return LogEventLevel.Error;
            }

            if (level.HasFlag(LogLevel.Fatal))
            {
                return LogEventLevel.Fatal;
            }

            // A mask with none of the six flags set falls back to Information.
            return LogEventLevel.Information;
        }

        public static LogLevel ToLogLevel(this LogEventLevel eventLevel)
        {
            switch (eventLevel)
            {
                case LogEventLevel.Verbose:
                    return LogLevel.Trace | LogLevel.Debug | LogLevel.Info | LogLevel.Warn | LogLevel.Error |
                           LogLevel.Fatal;
                case LogEventLevel.Debug:
                    return LogLevel.Debug | LogLevel.Info | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;
                case LogEventLevel.Warning:
                    return LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;
                case LogEventLevel.Error:
                    return LogLevel.Error | LogLevel.Fatal;
                case LogEventLevel.Fatal:
                    return LogLevel.Fatal;
                default:
                    // Information, and any value outside the listed cases, gives Info and above,
                    // which ToSerilog maps back to Information.
                    return LogLevel.Info | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;
            }
        }
    }
}
