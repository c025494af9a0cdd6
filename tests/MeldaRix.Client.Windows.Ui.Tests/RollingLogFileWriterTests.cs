/*
 * Tests a rolling log writer against the real disk through System.IO.Abstractions' FileSystem,
 * each test in a fresh temp folder named by a GUID. Events are rendered with the template
 * "{Message}", so a file's text is just its messages joined with nothing between them, and the
 * assertions compare that text directly.
 */
using System;
using System.IO;
using System.IO.Abstractions;
using System.Linq;
using System.Threading;
using MeldaRix.Client.Windows.Ui.Logging;
using Serilog;
using Serilog.Events;
using Serilog.Formatting.Display;
using Serilog.Parsing;
using Xunit;

namespace MeldaRix.Client.Windows.Ui.Tests
{
    public class RollingLogFileWriterTests
    {
        /// <summary>
        /// Builds an Information event with no exception and no properties; under the "{Message}"
        /// formatter it renders as the text itself.
        /// </summary>
        private static LogEvent Event(string text) =>
            new LogEvent(DateTimeOffset.Now, LogEventLevel.Information, null, new MessageTemplateParser().Parse(text), Enumerable.Empty<LogEventProperty>());

        [Fact]
        public void WritesEachBatchToTheApplicationsLogFile()
        {
            var fileSystem = new FileSystem();
            var folder = fileSystem.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // The limit of 1000 is far above the 11 characters of "firstsecond", so both messages
            // land in one file.
            using (var writer = new RollingLogFileWriter(folder, "CFWin", 1000, new MessageTemplateTextFormatter("{Message}"), fileSystem))
            {
                writer.WriteMessageToLogFile(new[] { Event("first"), Event("second") });
            }

            var file = fileSystem.Directory.GetFiles(folder).Single();
            Assert.StartsWith("CFWin", Path.GetFileName(file));
            Assert.Equal("firstsecond", fileSystem.File.ReadAllText(file));
        }

        [Fact]
        public void StartsANewFileWhenTheNextMessageWouldPassTheLimit()
        {
            var fileSystem = new FileSystem();
            var folder = fileSystem.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // "12345678" takes 8 characters, and adding "abcdef" would make 14, past the limit of
            // 10.
            using (var writer = new RollingLogFileWriter(folder, "CFWin", 10, new MessageTemplateTextFormatter("{Message}"), fileSystem))
            {
                writer.WriteMessageToLogFile(new[] { Event("12345678"), Event("abcdef") });
            }

            // The second message goes to a new file, never after the first one.
            var contents = fileSystem.Directory.GetFiles(folder).Select(fileSystem.File.ReadAllText).ToList();
            Assert.NotEmpty(contents);
            // Only checks that no file holds the two joined, not how many files there are.
            Assert.DoesNotContain(contents, c => c.Contains("12345678abcdef"));
        }

        [Fact]
        public void FilesStartedWithinOneSecondKeepEachMessage()
        {
            var fileSystem = new FileSystem();
            var folder = fileSystem.Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // With a limit of 10, "first" plus "second" makes 11 and "second" plus "third" makes
            // 11, so each message should open a new file.
            using (var writer = new RollingLogFileWriter(folder, "CFWin", 10, new MessageTemplateTextFormatter("{Message}"), fileSystem))
            {
                writer.WriteMessageToLogFile(new[] { Event("first"), Event("second"), Event("third") });
            }

            // Each roll opens a file of its own name; none empties the one before. A file left by a
            // roll is flushed and closed in the background.
            string[] Contents() => fileSystem.Directory.GetFiles(folder).Select(fileSystem.File.ReadAllText).OrderBy(c => c).ToArray();
            // Waits up to 5000 ms; on timeout it returns false and the assertion below reports
            // what it saw. Sorting works because the three texts are already in alphabetical
            // order.
            SpinWait.SpinUntil(() => Contents().All(c => c.Length > 0), 5000);
            Assert.Equal(new[] { "first", "second", "third" }, Contents());
        }

        [Fact]
        public void TheSinkConfiguredWithoutAFileSystemWritesToTheDisk()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString())).FullName;
            // Disposing the logger disposes its sinks, so the text is on disk before it is read.
            using (var logger = new LoggerConfiguration().WriteTo.QueuedRollingFileLogEventSink(folder, "CFWin", outputTemplate: "{Message}").CreateLogger())
            {
                logger.Information("written");
            }

            Assert.Equal("written", File.ReadAllText(Directory.GetFiles(folder).Single()));
        }
    }
}
