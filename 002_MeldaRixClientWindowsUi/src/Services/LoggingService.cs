/*
 * Routes the app's ILogger calls into the process-wide Serilog logger, which the constructor
 * builds once with a queued rolling file sink and a fixed line template. Each level method funnels
 * into InternalLog, which drops the call while logging is off and otherwise writes to the static
 * Serilog Log. A shared LoggingLevelSwitch lets the LogLevel property change the minimum level at
 * runtime without rebuilding the logger. LogLevel.None is kept as a separate flag, because the
 * switch always holds a real level. Two enrichers supply the FormattedLevel and FormattedMessage
 * properties that the output template reads.
 */
using MeldaRix.Api.Client.Logging;
using MeldaRix.Client.Windows.Ui.Extensions;
using MeldaRix.Client.Windows.Ui.Logging;
using MeldaRix.Client.Windows.Ui.Settings;
using Serilog;
using Serilog.Core;
using Serilog.Events;
using System;
using System.IO;
using System.IO.Abstractions;
using ILogger = MeldaRix.Api.Client.Logging.ILogger;

namespace MeldaRix.Client.Windows.Ui.Services
{
    public class LoggingService : ILogger
    {
        /// <summary>
        /// Used only by GetLogFileName to build full paths; the sink itself is given the raw
        /// settings path.
        /// </summary>
        private readonly DirectoryInfo logFolder;
        /// <summary>
        /// False means LogLevel.None: InternalLog returns early and the LogLevel getter reports
        /// None, whatever level the switch still holds.
        /// </summary>
        private bool logging;
        internal readonly LoggingLevelSwitch LevelSwitch;
        private readonly string logFileNamePrefix;

        public LoggingService(ILogSettingsProvider logSettings, IFileSystem fileSystem)
        {
            logging = logSettings.LogLevel != LogLevel.None;
            LevelSwitch = new LoggingLevelSwitch(logSettings.LogLevel.ToSerilog());
            logFolder = new DirectoryInfo(logSettings.Path);
            logFileNamePrefix = logSettings.LogFileNamePrefix;

            // Assigning Serilog.Log.Logger replaces the static logger for the whole process, so
            // every Log.Write, including those in InternalLog, goes to the logger built here. Each
            // line is timestamp, padded level, correlation id and request id separated by pipes,
            // then the message and any exception. The sink's maxFileSize is in bytes, so a setting
            // of 5 MB becomes 5 * 1024 * 1024 = 5,242,880.
            Serilog.Log.Logger = new LoggerConfiguration()
                .MinimumLevel.ControlledBy(LevelSwitch)
                .WriteTo.QueuedRollingFileLogEventSink(
                    logSettings.Path,
                    logSettings.LogFileNamePrefix,
                    capacity: 10000,
                    maxFileSize: logSettings.MaxFileLogSizeMB * 1024 * 1024, // MB -> Bytes                
                    outputTemplate: "{Timestamp:yyyy-MM-dd'T'HH:mm:ss.fff}|{FormattedLevel}|{CorrelationId}|{RequestId}{FormattedMessage}{NewLine}{Exception}",
                    fileSystem: fileSystem
                 )
                .Enrich.FromLogContext()
                .Enrich.With<FormattedLevelEnricher>()
                .Enrich.With<FormattedMessageEnricher>()
                .CreateLogger();

            // Going through the property setter keeps the flag and the switch consistent with the
            // settings; for None, only the flag is cleared.
            LogLevel = logSettings.LogLevel;
        }

        /// <summary>
        /// Only the time of day goes into the name, so with prefix "app" and 14:05:09 the result is
        /// "&lt;folder&gt;\app_140509_.log"; dates from different days at the same second give the
        /// same path.
        /// </summary>
        internal string GetLogFileName(DateTime fileDate)
        {
            var path = Path.Combine(
                logFolder.FullName,
                logFileNamePrefix + "_" + fileDate.ToString("HHmmss") + "_.log"
            );
            return path;
        }

        #region ILogger Method

        /// <summary>
        /// Each overload without an exception forwards to its sibling with a null exception, so all
        /// levels end in InternalLog.
        /// </summary>
        public void Trace(string message)
        {
            Trace(null, message);
        }

        public void Trace(Exception exception, string message)
        {
            InternalLog(LogEventLevel.Verbose, message, exception);
        }

        public void Debug(string message)
        {
            Debug(null, message);
        }

        public void Debug(Exception exception, string message)
        {
            InternalLog(LogEventLevel.Debug, message, exception);
        }

        public void Info(string message)
        {
            Info(null, message);
        }

        public void Info(Exception exception, string message)
        {
            InternalLog(LogEventLevel.Information, message, exception);
        }

        public void Warn(string message)
        {
             Warn(null, message);
        }

        public void Warn(Exception exception, string message)
        {
            InternalLog(LogEventLevel.Warning, message, exception);
        }

        public void Error(string message)
        {
            Error(null, message);
        }

        public void Error(Exception exception, string message)
        {
            InternalLog(LogEventLevel.Error, message, exception);
        }

        public void Fatal(string message)
        {
            Fatal(null, message);
        }

        public void Fatal(Exception exception, string message)
        {
            InternalLog(LogEventLevel.Fatal, message, exception);
        }

        /// <summary>
        /// Checking the flag before calling Serilog is what makes None silence output, since the
        /// level switch cannot express "off" here.
        /// </summary>
        private void InternalLog(LogEventLevel logLevel, string message, Exception ex = null)
        {
            if (!logging)
            {
                return;
            }
            Log.Write(logLevel, ex, message);
        }
#endregion
#region ILogger Property

        public LogLevel LogLevel
        {
            // Maps the switch's current Serilog level back to the app's LogLevel, unless logging
            // is off.
            get => logging ? LevelSwitch.MinimumLevel.ToLogLevel() : LogLevel.None;
            set
            {
                // Setting None only clears the flag and leaves the switch as it was; a later
                // non-None value turns logging on and moves the switch to that level.
                logging = value != LogLevel.None;
                if (logging)
                {
                    LevelSwitch.MinimumLevel = value.ToSerilog();
                }
            }
        }

        public bool LogCallerMember => false;

#endregion
        /// <summary>
        /// Serilog's CloseAndFlush writes out queued events, then resets Log.Logger to a silent
        /// logger, so log calls made after this produce no output.
        /// </summary>
        public void CloseLog()
        {
            Log.CloseAndFlush();
        }
    }

#region Serilog

    // This Enricher lets us format log levels in a 5 char fixed length way
    internal class FormattedLevelEnricher : ILogEventEnricher
    {
        public void Enrich(LogEvent logEvent, ILogEventPropertyFactory propertyFactory)
        {
            // AddPropertyIfAbsent leaves a FormattedLevel that is already on the event unchanged.
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("FormattedLevel", FormatLevel(logEvent.Level)));
        }

        private string FormatLevel(Serilog.Events.LogEventLevel level)
        {
            // Pads every level to five characters: Verbose becomes "TRACE", Information "INFO ",
            // Warning "WARN ". Debug, Error and Fatal fall to the default and become "DEBUG",
            // "ERROR" and "FATAL", which are already five letters.
            switch (level){
                case LogEventLevel.Verbose:
                    return "TRACE";
                case LogEventLevel.Information:
                    return "INFO ";
                case LogEventLevel.Warning:
                    return "WARN ";
                default:
                    return level.ToString().ToUpper();
            }
        }
    }

    internal class FormattedMessageEnricher : ILogEventEnricher
    {
        public void Enrich(Serilog.Events.LogEvent logEvent, Serilog.Core.ILogEventPropertyFactory propertyFactory)
        {
            logEvent.AddPropertyIfAbsent(propertyFactory.CreateProperty("FormattedMessage", FormatMessage(logEvent)));
        }

        /// <summary>
        /// Uses the raw template text, not the rendered message. When an exception is attached, "
        /// --&gt; " is appended, so the {Exception} that follows in the output template reads as
        /// the continuation of the message.
        /// </summary>
        private string FormatMessage(Serilog.Events.LogEvent logEvent)
        {
            if (logEvent.Exception != null)
            {
                return logEvent.MessageTemplate.Text + " --> ";
            } else
            {
                return logEvent.MessageTemplate.Text;
            }
        }
    }
#endregion
}
