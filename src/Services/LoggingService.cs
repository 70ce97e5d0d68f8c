/*
 * Records a processing session in a history folder in two forms. A plain-text log is written line
 * by line between StartLog and EndLog, and a Markdown table is built from SessionFileRecord
 * entries by WriteMarkdownReport. Both files are named from the session start time, the report
 * with an added .md extension. EndLog closes the log and then prunes the folder to the newest
 * files, up to a count stored in the registry that EnsureHistoryFolder sets when none is stored.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using System.Collections.Generic;
using Microsoft.Win32;

namespace DrawFix.Services
{
    public class SessionFileRecord
    {
        public string FilePath { get; init; } = "";
        public DateTime StartTime { get; init; }
        public long SizeBefore { get; init; }
        /// <summary>
        /// The -1 default marks an unknown output size, which the report shows as a dash.
        /// </summary>
        public long SizeAfter { get; init; } = -1;
        public bool Success { get; init; }
        public bool UsedRecovery { get; init; }
        public bool TimedOut { get; init; }
        public TimeSpan Elapsed { get; init; }
    }

    public class LoggingService
    {
        public const        string HistoryFolder     = @"C:\Garmezo\DrawFix\History";
        private const string RegistryPath            = @"Software\Garmezo\DrawFix";
        private const string LogQuantityKey          = "LogQuantity";
        private const int    DefaultLogQuantity      = 50;

        /// <summary>
        /// Open only between StartLog and EndLog; WriteLine does nothing while it is null.
        /// </summary>
        private StreamWriter _logWriter;

        public static void EnsureHistoryFolder()
        {
            // Directory creation is outside the try, so its failure reaches the caller. The
            // default count is stored as a string, and only when no value exists.
            Directory.CreateDirectory(HistoryFolder);
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
                if (key.GetValue(LogQuantityKey) == null)
                    key.SetValue(LogQuantityKey, DefaultLogQuantity.ToString(), RegistryValueKind.String);
            }
            catch { }
        }

        public void StartLog(DateTime startTime)
        {
            try
            {
                // The name has no extension and matches the report's name apart from .md, so one
                // session's two files sit side by side. If the writer cannot be created, logging
                // silently stays off.
                var fileName     = startTime.ToString("dd.MM.yyyy    HHmmss");
                var path         = Path.Combine(HistoryFolder, fileName);
                _logWriter       = new StreamWriter(path, append: false, encoding: Encoding.UTF8);
            }
            catch { }
        }

        public void WriteLine(string message)
        {
            try
            {
                _logWriter?.WriteLine(message);
                // Flushing after each line puts every message on disk at once, not only when
                // EndLog closes the writer.
                _logWriter?.Flush();
            }
            catch { }
        }

        public void WriteMarkdownReport(IReadOnlyList<SessionFileRecord> records, DateTime sessionStart)
        {
            // An empty session writes no report at all.
            if (records.Count == 0) return;
            try
            {
                var fileName = sessionStart.ToString("dd.MM.yyyy    HHmmss") + ".md";
                var path     = Path.Combine(HistoryFolder, fileName);
                using var w  = new StreamWriter(path, append: false, encoding: Encoding.UTF8);
                w.WriteLine($"# DrawFix Session — {sessionStart:dd.MM.yyyy HH:mm:ss}");
                w.WriteLine();
                w.WriteLine("| Timestamp | File | Directory | Size Before | Size After | Result |");
                w.WriteLine("|---|---|---|---|---|---|");
                foreach (var r in records)
                {
                    // Windows paths cannot contain '|', so the file and directory cells do not
                    // break the table.
                    var file    = Path.GetFileName(r.FilePath);
                    var dir     = Path.GetDirectoryName(r.FilePath) ?? "";
                    var ts      = r.StartTime.ToString("yyyy-MM-dd HH:mm:ss");
                    var before  = FormatSize(r.SizeBefore);
                    var after   = r.SizeAfter >= 0 ? FormatSize(r.SizeAfter) : "—";
                    var result  = BuildResultString(r);
                    w.WriteLine($"| {ts} | {file} | {dir} | {before} | {after} | {result} |");
                }
            }
            catch { }
        }

        private static string FormatSize(long bytes)
        {
            // Examples: 2,621,440 bytes gives 2.50 MB, 1,536 gives 1.5 KB, 800 gives 800 B; a
            // negative size prints a dash.
            if (bytes < 0) return "—";
            if (bytes >= 1_048_576) return $"{bytes / 1_048_576.0:F2} MB";
            if (bytes >= 1_024)     return $"{bytes / 1_024.0:F1} KB";
            return $"{bytes} B";
        }

        private static string BuildResultString(SessionFileRecord r)
        {
            var elapsed = FormatElapsed(r.Elapsed);
            if (!r.Success)
                return r.TimedOut ? $"✗ Timeout in {elapsed}" : $"✗ Error in {elapsed}";
            if (!r.UsedRecovery)
                return $"✓ Successfully in {elapsed}";
            // <br> puts the recovery note on a second line inside the Markdown table cell.
            return $"✓ Successfully in {elapsed}<br>With recovery";
        }

        private static string FormatElapsed(TimeSpan t)
        {
            // Examples: 1h 5m 20s prints 1h 5m, 90 seconds prints 1m 30s and 12.34 seconds prints
            // 12.3s.
            if (t.TotalHours >= 1)   return $"{(int)t.TotalHours}h {t.Minutes}m";
            if (t.TotalMinutes >= 1) return $"{t.Minutes}m {t.Seconds}s";
            return $"{t.TotalSeconds:F1}s";
        }

        public void EndLog()
        {
            try
            {
                _logWriter?.Close();
                _logWriter = null;
            }
            catch { }
            // Pruning runs even if closing the writer failed.
            TrimOldLogs();
        }

        private static void TrimOldLogs()
        {
            try
            {
                var limit   = GetLogQuantity();
                // Every file in the folder counts, logs and reports alike, sorted newest first by
                // last write time. With a limit of 50 and 53 files, indices 50 to 52, the three
                // oldest, are deleted.
                var files   = Directory.GetFiles(HistoryFolder)
                                       .OrderByDescending(f => File.GetLastWriteTime(f))
                                       .ToArray();
                for (int i = limit; i < files.Length; i++)
                {
                    try { File.Delete(files[i]); }
                    catch { }
                }
            }
            catch { }
        }

        private static int GetLogQuantity()
        {
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
                var value = key?.GetValue(LogQuantityKey);
                // The value is parsed from text, so both the stored string and a DWORD work; zero,
                // a negative number or text that does not parse gives 50.
                if (value != null && int.TryParse(value.ToString(), out int limit) && limit > 0)
                    return limit;
            }
            catch { }
            return DefaultLogQuantity;
        }
    }
}
