using System;
using System.Collections.Generic;
using MeldaRix.Api.Client.Logging;

namespace MeldaRix.Client.Windows.Ui.Services
{
    /// <summary>
    /// A logger for the start of the app, before the real logger is registered: it keeps every
    /// message in order, and ReplayTo later writes them to the real logger.
    /// </summary>
    public class LoggerStub : ILogger
    {
        private readonly object gate = new object();
        private readonly Queue<(LogLevel Level, Exception Exception, string Message)> messages = new Queue<(LogLevel, Exception, string)>();

        public LogLevel LogLevel { get; set; } = LogLevel.Trace | LogLevel.Debug | LogLevel.Info | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;

        public bool LogCallerMember => false;

        public void Trace(string message) => Enqueue(LogLevel.Trace, null, message);

        public void Trace(Exception exception, string message) => Enqueue(LogLevel.Trace, exception, message);

        public void Debug(string message) => Enqueue(LogLevel.Debug, null, message);

        public void Debug(Exception exception, string message) => Enqueue(LogLevel.Debug, exception, message);

        public void Info(string message) => Enqueue(LogLevel.Info, null, message);

        public void Info(Exception exception, string message) => Enqueue(LogLevel.Info, exception, message);

        public void Warn(string message) => Enqueue(LogLevel.Warn, null, message);

        public void Warn(Exception exception, string message) => Enqueue(LogLevel.Warn, exception, message);

        public void Error(string message) => Enqueue(LogLevel.Error, null, message);

        public void Error(Exception exception, string message) => Enqueue(LogLevel.Error, exception, message);

        public void Fatal(string message) => Enqueue(LogLevel.Fatal, null, message);

        public void Fatal(Exception exception, string message) => Enqueue(LogLevel.Fatal, exception, message);

        /// <summary>
        /// Writes the kept messages to the logger in the order they came, and forgets them.
        /// </summary>
        public void ReplayTo(ILogger logger)
        {
            if (logger == null)
            {
                throw new ArgumentNullException(nameof(logger));
            }

            while (true)
            {
                (LogLevel Level, Exception Exception, string Message) entry;
                lock (gate)
                {
                    if (messages.Count == 0)
                    {
                        return;
                    }

                    entry = messages.Dequeue();
                }

                Write(logger, entry.Level, entry.Exception, entry.Message);
            }
        }

        private void Enqueue(LogLevel level, Exception exception, string message)
        {
            if ((LogLevel & level) == 0)
            {
                return;
            }

            lock (gate)
            {
                messages.Enqueue((level, exception, message));
            }
        }

        private static void Write(ILogger logger, LogLevel level, Exception exception, string message)
        {
            switch (level)
            {
                case LogLevel.Trace:
                    if (exception == null) logger.Trace(message); else logger.Trace(exception, message);
                    break;
                case LogLevel.Debug:
                    if (exception == null) logger.Debug(message); else logger.Debug(exception, message);
                    break;
                case LogLevel.Info:
                    if (exception == null) logger.Info(message); else logger.Info(exception, message);
                    break;
                case LogLevel.Warn:
                    if (exception == null) logger.Warn(message); else logger.Warn(exception, message);
                    break;
                case LogLevel.Error:
                    if (exception == null) logger.Error(message); else logger.Error(exception, message);
                    break;
                default:
                    if (exception == null) logger.Fatal(message); else logger.Fatal(exception, message);
                    break;
            }
        }
    }
}
