/*
 * Checks LoggingService's session log, its Markdown report and the pruning of the history folder.
 * A fixed start time makes the file names and report rows predictable. The history folder has to
 * be created before the service writes to it.
 */
using System;
using System.IO;
using System.Linq;
using DrawFix.Services;
using Xunit;

namespace DrawFix.Tests
{
    public class LoggingServiceTests : Sandbox
    {
        private static readonly DateTime Start = new(2026, 4, 15, 8, 30, 47);

        /// <summary>
        /// Failed records use -1 for SizeAfter, which the report shows as a dash.
        /// </summary>
        private static SessionFileRecord Record(string name, bool success, bool recovery = false, bool timedOut = false) => new()
        {
            FilePath = Path.Combine("drawings", name),
            StartTime = Start,
            SizeBefore = 2048,
            SizeAfter = success ? 1024 : -1,
            Success = success,
            UsedRecovery = recovery,
            TimedOut = timedOut,
            Elapsed = TimeSpan.FromSeconds(4.5)
        };

        [Fact]
        public void SessionWritesLogAndMarkdownReport()
        {
            LoggingService.EnsureHistoryFolder();
            var logging = new LoggingService();
            logging.StartLog(Start);
            logging.WriteLine("=== File 1/4 ===");
            logging.WriteMarkdownReport(new[]
            {
                Record("a.dwg", true), Record("b.dwg", true, recovery: true),
                Record("c.dwg", false, timedOut: true), Record("d.dwg", false)
            }, Start);
            // This empty call comes a minute later, yet the file listing below expects only one
            // report, so it must not add a second file.
            logging.WriteMarkdownReport(Array.Empty<SessionFileRecord>(), Start.AddMinutes(1));
            logging.EndLog();

            var history = LoggingService.HistoryFolder;
            // The log is named from Start's day.month.year, four spaces and hhmmss with no
            // extension; the report uses the same name plus .md.
            Assert.Equal(new[] { "15.04.2026    083047", "15.04.2026    083047.md" },
                Directory.GetFiles(history).Select(Path.GetFileName).OrderBy(n => n));
            Assert.Equal("=== File 1/4 ===\n", File.ReadAllText(Path.Combine(history, "15.04.2026    083047")));
            var rows = File.ReadAllLines(Path.Combine(history, "15.04.2026    083047.md"));
            // rows[4] is the first data row. 2048 and 1024 bytes render as 2.0 KB and 1.0 KB, and
            // the folder column holds "drawings".
            Assert.Equal("| 2026-04-15 08:30:47 | a.dwg | drawings | 2.0 KB | 1.0 KB | ✓ Successfully in 4.5s |", rows[4]);
            Assert.EndsWith("| ✓ Successfully in 4.5s<br>With recovery |", rows[5]);
            // A timed-out record shows Timeout, and its -1 size shows as a dash.
            Assert.EndsWith("| 2.0 KB | — | ✗ Timeout in 4.5s |", rows[6]);
            Assert.EndsWith("| ✗ Error in 4.5s |", rows[7]);
        }

        [Fact]
        public void EndLogKeepsTheFiftyNewestFiles()
        {
            LoggingService.EnsureHistoryFolder();
            // File i gets a write time i minutes after Start, so session 00 is the oldest, and the
            // two-digit names sort in the same order as their ages.
            for (int i = 0; i < 55; i++)
            {
                var path = Path.Combine(LoggingService.HistoryFolder, $"session {i:D2}.md");
                File.WriteAllText(path, "");
                File.SetLastWriteTime(path, Start.AddMinutes(i));
            }

            // A service that never called StartLog still prunes the folder in EndLog.
            new LoggingService().EndLog();

            var kept = Directory.GetFiles(LoggingService.HistoryFolder).Select(Path.GetFileName).OrderBy(n => n).ToArray();
            Assert.Equal(50, kept.Length);
            // 55 files minus the 5 oldest (00 to 04) leaves 50, the first being session 05.
            Assert.Equal("session 05.md", kept[0]);
        }
    }
}
