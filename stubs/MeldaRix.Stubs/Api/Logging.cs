// Stand-in for the product's API SDK (MeldaRix.Api.Client.Logging), which is not in this repo.
using System;
using System.Diagnostics;

namespace MeldaRix.Api.Client.Logging
{
    [Flags]
    public enum LogLevel
    {
        None = 0,
        Trace = 1,
        Debug = 2,
        Info = 4,
        Warn = 8,
        Error = 16,
        Fatal = 32
    }

    public interface ILogger
    {
        LogLevel LogLevel { get; set; }

        bool LogCallerMember { get; }

        void Trace(string message);

        void Trace(Exception exception, string message);

        void Debug(string message);

        void Debug(Exception exception, string message);

        void Info(string message);

        void Info(Exception exception, string message);

        void Warn(string message);

        void Warn(Exception exception, string message);

        void Error(string message);

        void Error(Exception exception, string message);

        void Fatal(string message);

        void Fatal(Exception exception, string message);
    }

    /// <summary>
    /// The SDK's default logger: writes enabled levels to the trace listeners.
    /// </summary>
    public class DefaultLoggingProvider : ILogger
    {
        public LogLevel LogLevel { get; set; } = LogLevel.Info | LogLevel.Warn | LogLevel.Error | LogLevel.Fatal;

        public bool LogCallerMember => false;

        public void Trace(string message) => Write(LogLevel.Trace, null, message);

        public void Trace(Exception exception, string message) => Write(LogLevel.Trace, exception, message);

        public void Debug(string message) => Write(LogLevel.Debug, null, message);

        public void Debug(Exception exception, string message) => Write(LogLevel.Debug, exception, message);

        public void Info(string message) => Write(LogLevel.Info, null, message);

        public void Info(Exception exception, string message) => Write(LogLevel.Info, exception, message);

        public void Warn(string message) => Write(LogLevel.Warn, null, message);

        public void Warn(Exception exception, string message) => Write(LogLevel.Warn, exception, message);

        public void Error(string message) => Write(LogLevel.Error, null, message);

        public void Error(Exception exception, string message) => Write(LogLevel.Error, exception, message);

        public void Fatal(string message) => Write(LogLevel.Fatal, null, message);

        public void Fatal(Exception exception, string message) => Write(LogLevel.Fatal, exception, message);

        private void Write(LogLevel level, Exception exception, string message)
        {
            if ((LogLevel & level) == 0)
            {
                return;
            }

            var line = $"{DateTime.Now:yyyy-MM-dd'T'HH:mm:ss.fff}|{level.ToString().ToUpperInvariant()}|{message}";
            if (exception != null)
            {
                line += " --> " + exception;
            }

            System.Diagnostics.Trace.WriteLine(line);
        }
    }

    /// <summary>Measures how long an operation takes (for timing entries in the log).</summary>
    public interface IStopwatch
    {
        long ElapsedMilliseconds { get; }

        bool IsRunning { get; }

        System.TimeSpan Elapsed { get; }

        void Start();

        void Stop();

        void Reset();

        void Restart();
    }

    /// <summary>
    /// Makes ids that tie the log lines of one request together: a random prefix fixed for the
    /// process, then a running number.
    /// </summary>
    public static class CorrelationIdGenerator
    {
        private static readonly string Prefix = System.Guid.NewGuid().ToString("N").Substring(0, 8);
        private static long counter;

        public static string GetNextId()
        {
            return Prefix + "-" + System.Threading.Interlocked.Increment(ref counter).ToString(System.Globalization.CultureInfo.InvariantCulture);
        }
    }
}
