using System;
using System.Diagnostics;
using System.IO;
using System.IO.Abstractions;
using System.Text;
using System.Threading.Tasks;
using Serilog.Events;
using Serilog.Formatting;

namespace MeldaRix.Client.Windows.Ui.Logging
{
    /// <summary>
    /// Writes batches of formatted events to one file at a time and starts a new file when the next
    /// message would pass maxFileSize. All stream and writer fields are touched only under
    /// fileLock.
    /// </summary>
    public class RollingLogFileWriter : IRollingLogFileWriter
    {
        private readonly object fileLock = new();
        private readonly string logPath;
        private readonly string application;
        private Stream fileStream;
        private StreamWriter streamWriter;
        private readonly int maxFileSize;
        protected bool disposed;
        private readonly ITextFormatter textFormatter;
        private readonly IFileSystem fileSystem;
        private DateTime lastFileTime = DateTime.MinValue;

        public RollingLogFileWriter(
            string logPath,
            string application,
            int maxFileSize,
            ITextFormatter textFormatter,
            IFileSystem fileSystem)
        {
            this.logPath = logPath;
            this.application = application;
            this.maxFileSize = maxFileSize;
            this.textFormatter = textFormatter;
            this.fileSystem = fileSystem;
            // The first file is opened at once. If that fails, fileStream stays null, so later
            // batches throw inside the try and are dropped.
            CreateLogFile();
        }

        public virtual void WriteMessageToLogFile(LogEvent[] logEvents)
        {
            if (logEvents == null || disposed)
                return;

            try
            {
                var sb = new StringBuilder();
                var textWriter = new StringWriter(sb);
                lock (fileLock)
                {
                    if (disposed)
                        return;

                    // The size starts from the stream length in bytes, but messages add their
                    // character count, so the limit is approximate for non-ASCII text.
                    long currentFileSize = fileStream.Length;
                    // log warning if batch is very large
                    if (logEvents.Length > 16384)
                    {
                        currentFileSize +=
                            WriteMessage(
                                $"Warning: logger work batch size {logEvents.Length}\n");
                    }

                    foreach (var logEvent in logEvents)
                    {
                        if (disposed)
                            break;

                        // The StringBuilder is shared across events, so it must be cleared or each
                        // message would carry all earlier ones.
                        sb.Clear();
                        textFormatter.Format(logEvent, textWriter);

                        var message = sb.ToString();

                        // check if we have to switch files based on file size
                        if (currentFileSize + message.Length > maxFileSize)
                        {
                            // A message is never split. With 9,000,000 written, a
                            // 2,000,000-character message and a 10,485,760 limit, the whole
                            // message goes into a new file. A message larger than the limit still
                            // gets a fresh file of its own.
                            CloseCurrentLogFile();
                            CreateLogFile();
                            currentFileSize = 0;
                        }

                        currentFileSize += WriteMessage(message);
                    }

                    // Flushed once per batch, not per event, to keep the time spent under the lock
                    // short.
                    if (!disposed)
                        streamWriter.Flush();
                }
            }
            catch (IOException) // if there is an issue writing to the file, we will just stop logging until the app is restarted
            {
            }
            catch (Exception)
            {
            }
        }

        public void Dispose()
        {
            if (!disposed)
            {
                // don't save a reference to this - it increases the lock time significantly
                // and we want to prevent other threads from waiting on this applications' shut down time
                disposed = true;
                // Because disposed is set before this lock is taken, a batch in progress breaks at
                // its next event and releases the lock sooner.
                lock (fileLock)
                {
                    CloseStream(streamWriter, fileStream);
                    streamWriter = null;
                    fileStream = null;
                }
            }
        }

        /// <summary>
        /// Returns the characters written so the caller can track the file size. A failed write
        /// counts as 0.
        /// </summary>
        private int WriteMessage(string message)
        {
            try
            {
                streamWriter.Write(message);
                return message.Length;
            }
            // this seems prone to a null reference bug, because streamWriter sometimes becomes null
            // we will catch it here and let it get picked up in the next call...
            catch
            {
                // this will also cause us to continue writing to the current log file
                return 0;
            }
        }

        private string CreateLogFileName()
        {
            // Names have one-second resolution. FileMode.Create overwrites any existing file with
            // the same name, so a second roll within one second takes the next second's name.
            DateTime now = DateTime.Now;
            now = now.AddTicks(-(now.Ticks % TimeSpan.TicksPerSecond));
            if (now <= lastFileTime)
                now = lastFileTime.AddSeconds(1);
            lastFileTime = now;
            string date = now.ToString("yyyy-MM-dd_HH-mm-ss");

            // Named like this for LogCollectorApp to be able to find and access this log file.
            string filename = $"{application}{Process.GetCurrentProcess().Id}_{date}.log";
            return Path.Combine(logPath, filename);
        }

        private void CreateLogFile()
        {
            try
            {
                string filePath = CreateLogFileName();
                // FileShare.ReadWrite lets other processes open and read the log while it is being
                // written.
                fileStream = fileSystem.File.Open(filePath, FileMode.Create, FileAccess.ReadWrite, FileShare.ReadWrite);
                streamWriter = new StreamWriter(fileStream);
            }
            catch
            {
                // Failure to open the log file should not block application logic.
                // Avoid excessive verbosity by not logging this error (trace logging already would have failed).
            }
        }

        private void CloseCurrentLogFile()
        {
            // The fields are cleared first so CreateLogFile can set new ones. The old pair is
            // closed on a pool thread so its flush does not hold fileLock.
            Stream currentFileStream = fileStream;
            fileStream = null;
            StreamWriter currentStreamWriter = streamWriter;
            streamWriter = null;
            // Task needs to be created inside lock so these params can be local
            _ = Task.Run(() => { CloseStream(currentStreamWriter, currentFileStream); });
        }

        private void CloseStream(StreamWriter writer, Stream stream)
        {
            if (writer != null)
                writer.Flush();
            writer?.Dispose();
            stream?.Dispose();
        }
    }
}
