/*
 * Exercises the logging path: ILogger extension methods turn messages and exceptions into LogEntry
 * values of a given severity, and LogFileWriter takes entries and writes them to its file as
 * timestamped lines. DebugLogInformation writes through Settings.Current.LogFileWriter only while
 * APISettings.DebugModeOn is set. Each test gets a fresh work folder from WorkFolderTest.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace Brironix.ERPAnalyser.Core.Tests
{
    public class LoggingTests : WorkFolderTest
    {
        [Fact]
        public void ExtensionsLogEntriesOfTheirSeverity()
        {
            var logger = new TestLogger();
            var failure = new Exception("outer", new Exception("inner"));

            logger.Log("plain");
            logger.LogWarning("low");
            logger.Log(failure);

            var entries = logger.Entries.ToArray();
            Assert.Equal(new[] { LoggingEventType.Information, LoggingEventType.Warning, LoggingEventType.Error }, entries.Select(entry => entry.Severity).ToArray());
            // The expected text is "Severity - message - ", with nothing after the last separator
            // when no exception is attached.
            Assert.Equal("Warning - low - ", entries[1].ToString());
            Assert.Same(failure, entries[2].Exception);
            // With an exception attached, the message part comes from the outer exception, and the
            // inner message comes before the exception's own text.
            Assert.StartsWith("Error - outer - inner: System.Exception: outer", entries[2].ToString());
        }

        [Fact]
        public void LogFileWriterAppendsTheQueuedLinesToItsFile()
        {
            var fileName = Path.Combine(WorkFolder, "log", "run.log");
            using (var writer = new LogFileWriter(fileName))
            {
                writer.Add(new LogEntry(LoggingEventType.Information, "first"));
                // A null entry sits between two real ones, and the file must still hold exactly
                // the two lines checked below.
                writer.Add(null);
                writer.Add(new LogEntry(LoggingEventType.Warning, "second", new Exception("outer", new Exception("inner"))));
            }

            var lines = new string[0];
            // The lines may reach the file only after Dispose returns, so this polls every 100 ms
            // for up to 5 s until both lines are there, reading only once the file exists.
            for (var waited = 0; lines.Length < 2 && waited < 5000; waited += 100)
            {
                Thread.Sleep(100);
                lines = File.Exists(fileName) ? File.ReadAllLines(fileName) : lines;
            }
            Assert.Matches(@"^\[\d{4}-\d\d-\d\d \d\d:\d\d:\d\d\] \[Information\] first$", lines[0]);
            Assert.Matches(@"\] \[Warning\] second - innerSystem.Exception: outer", lines[1]);
        }

        [Fact]
        public void DebugLogInformationAppendsToTheLogFileOnlyInDebugMode()
        {
            var fileName = Path.Combine(WorkFolder, "log", "debug.log");
            Settings.Current.LogFileWriter = new LogFileWriter(fileName);
            var logger = new TestLogger();

            logger.DebugLogInformation("hidden", null);
            // With debug mode off, the file must not even be created.
            Assert.False(File.Exists(fileName));

            // The flag is static state shared by all tests, so the finally block turns it back off
            // even if the call throws.
            APISettings.DebugModeOn = true;
            try
            {
                logger.DebugLogInformation("shown", null);
            }
            finally
            {
                APISettings.DebugModeOn = false;
            }
            Assert.EndsWith("[Information] shown", File.ReadAllText(fileName).TrimEnd());
            // The debug entry goes only to the file, not to the logger's own queue.
            Assert.Empty(logger.Entries);
        }
    }
}
