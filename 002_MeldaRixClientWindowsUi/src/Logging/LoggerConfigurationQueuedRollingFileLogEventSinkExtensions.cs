/*
 * Adds a Serilog sink-configuration extension that chains three parts. A
 * MessageTemplateTextFormatter renders each event, a RollingLogFileWriter writes the text to
 * size-limited files under logPath named after application, and a QueuedRollingFileLogEventSink
 * with the given capacity passes events to that writer.
 */
using System;
using System.IO.Abstractions;
using Serilog;
using Serilog.Configuration;
using Serilog.Events;
using Serilog.Formatting.Display;

namespace MeldaRix.Client.Windows.Ui.Logging
{
    public static class LoggerConfigurationQueuedRollingFileLogEventSinkExtensions
    {
        /// <summary>
        /// Each line holds a millisecond timestamp, a pipe, the rendered message and a newline,
        /// followed by any exception text.
        /// </summary>
        const string DefaultOutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss.fff}|{Message}{NewLine}{Exception}";
        /// <summary>
        /// The defaults allow 10,000 queued events and 10 * 1024 * 1024 = 10,485,760 characters per
        /// file. Without a fileSystem the machine's own is used; formatProvider is passed on unchanged.
        /// </summary>
        public static LoggerConfiguration QueuedRollingFileLogEventSink(
            this LoggerSinkConfiguration loggerConfiguration,
            string logPath,
            string application,
            int capacity = 10_000,
            int maxFileSize = 10 * 1024 * 1024,
            string outputTemplate = DefaultOutputTemplate,
            IFileSystem fileSystem = null,
            IFormatProvider formatProvider = null)
        {
            var textFormatter = new MessageTemplateTextFormatter(outputTemplate, formatProvider);
            // The writer opens its first log file in its constructor, so the file is created as
            // soon as this sink is configured.
            var fileWriter = new RollingLogFileWriter(logPath, application, maxFileSize, textFormatter, fileSystem ?? new FileSystem());
            return loggerConfiguration.Sink(new QueuedRollingFileLogEventSink(capacity, fileWriter));
        }
    }
}
