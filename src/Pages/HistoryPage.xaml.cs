/*
 * Shows past processing sessions that are stored as Markdown files in the logging service's
 * history folder. When the control loads, LoadLogFiles lists the files newest first under readable
 * names and records in _sessionFileNames which file each name came from. Picking a name makes
 * LogFilesList_SelectionChanged look the file up through that map, parse its table rows into
 * ParsedRecord values and render them. RenderRecords builds one header and one row per record
 * through MakeRow and Cell, so every row shares the same four-column layout. Read or parse errors
 * are caught and shown as red text in place of the records.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using DrawFix.Services;

namespace DrawFix.Pages
{
    public partial class HistoryPage : UserControl
    {
        /// <summary>
        /// One data row of a session table, kept as the six trimmed cell strings in column order.
        /// No field is parsed, so sizes and results are shown exactly as written in the file.
        /// </summary>
        private record ParsedRecord(
            string Timestamp,
            string FileName,
            string Directory,
            string SizeBefore,
            string SizeAfter,
            string Result);

        // Column widths for visual alignment between header and data rows.
        private const double ColSizeBefore = 110;
        private const double ColSizeAfter  = 110;
        private const double ColResult     = 200;

        // Maps formatted session name → actual filename for lookup
        private readonly Dictionary<string, string> _sessionFileNames = new();

        public HistoryPage()
        {
            InitializeComponent();
            // Loaded can fire more than once, for example when the page is shown again, so the
            // list is rebuilt from disk each time rather than once in the constructor.
            Loaded += (_, _) => LoadLogFiles();
        }

        private void LoadLogFiles()
        {
            // Both the list and the name map are cleared first, so repeated loads don't add the
            // same sessions twice or keep names for files that are gone.
            LogFilesList.Items.Clear();
            _sessionFileNames.Clear();

            // A missing folder and an empty folder both show the same placeholder item, which the
            // selection handler recognises and ignores.
            if (!Directory.Exists(LoggingService.HistoryFolder))
            {
                LogFilesList.Items.Add("(no history)");
                return;
            }

            // Only .md files are listed, ordered by newest creation time first, so index 0 is the
            // latest session.
            var files = Directory.GetFiles(LoggingService.HistoryFolder, "*.md")
                                 .OrderByDescending(File.GetCreationTime)
                                 .ToArray();

            if (files.Length == 0)
            {
                LogFilesList.Items.Add("(no history)");
                return;
            }

            foreach (var f in files)
            {
                var fileName = Path.GetFileName(f);
                var display = FormatSessionName(fileName);
                // The indexer overwrites rather than throws. If two files format to the same
                // display text, the map keeps the later, older file while the list shows both
                // entries.
                _sessionFileNames[display] = fileName;
                LogFilesList.Items.Add(display);
            }

            // Selecting the first item shows the newest session without a click.
            LogFilesList.SelectedIndex = 0;
        }

        // "15.04.2026    083047.md" → "15.04.2026  08:30:47"
        private static string FormatSessionName(string fileName)
        {
            var stem = Path.GetFileNameWithoutExtension(fileName);
            // Expects "date time" with a six-digit time, e.g. "15.04.2026    083047" gives
            // "15.04.2026  08:30:47"; any other stem is shown unchanged.
            var parts = stem.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 2 && parts[1].Length == 6)
            {
                var t = parts[1];
                // The range slices take hours, minutes and seconds from the six digits: "083047"
                // gives "08", "30" and "47".
                return $"{parts[0]}  {t[..2]}:{t[2..4]}:{t[4..6]}";
            }
            return Path.GetFileNameWithoutExtension(fileName);
        }

        private void LogFilesList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The panel is emptied before any early return, so choosing the placeholder or an
            // unknown name leaves it blank rather than still showing the previous session.
            LogContentPanel.Children.Clear();

            var display = LogFilesList.SelectedItem as string;
            if (display == null || display == "(no history)") return;

            // Names that were never put in the map stop here.
            if (!_sessionFileNames.TryGetValue(display, out var fileName)) return;

            var filePath = Path.Combine(LoggingService.HistoryFolder, fileName);
            // Any exception from reading or parsing is caught here and shown as a red message
            // instead of escaping the event handler. For example, the file may have been deleted
            // or locked since the list was built.
            try
            {
                var records = ParseMarkdownTable(filePath);
                RenderRecords(records);
            }
            catch (Exception ex)
            {
                LogContentPanel.Children.Add(new TextBlock
                {
                    Text       = $"Error reading file: {ex.Message}",
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red),
                    Margin     = new Thickness(0, 4, 0, 4),
                });
            }
        }

        private static List<ParsedRecord> ParseMarkdownTable(string filePath)
        {
            // Parse "| cell | cell | cell |" rows, skipping header and separator rows.
            var records = new List<ParsedRecord>();

            foreach (var line in File.ReadLines(filePath))
            {
                // Lines that don't start with a pipe, such as headings or blank lines, are
                // ignored.
                if (!line.StartsWith('|')) continue;

                // Splitting "| a | b | c | d | e | f |" gives an empty string before the first
                // pipe and another after the last, and dropping those leaves six cells. A pipe
                // inside a cell's text adds an extra cell and shifts the cells after it.
                var cells = line.Split('|', StringSplitOptions.None)
                                .Skip(1)       // leading "|"
                                .SkipLast(1)   // trailing "|"
                                .Select(c => c.Trim())
                                .ToArray();

                // Rows with fewer than six cells are dropped, and cells past the sixth are
                // ignored.
                if (cells.Length < 6) continue;
                // The header row is recognised by its first cell reading "Timestamp" and the
                // separator row by leading dashes. A data row whose timestamp cell matches either
                // of these is skipped too.
                if (cells[0] == "Timestamp" || cells[0].StartsWith("---")) continue;

                records.Add(new ParsedRecord(
                    Timestamp:  cells[0],
                    FileName:   cells[1],
                    Directory:  cells[2],
                    SizeBefore: cells[3],
                    SizeAfter:  cells[4],
                    Result:     cells[5]));
            }

            // An empty list is a valid result, and RenderRecords shows it as a "no records"
            // message.
            return records;
        }

        /// <summary>
        /// Appends to LogContentPanel without clearing it; the selection handler clears the panel
        /// before calling this.
        /// </summary>
        private void RenderRecords(List<ParsedRecord> records)
        {
            // --- Header row ---
            var textBrush   = Application.Current.Resources["TextBrush"] as System.Windows.Media.SolidColorBrush
                              ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
            // Brushes come from application resources so the table follows the current theme. If a
            // key is missing or is not a solid brush, black text and light grey borders are used
            // instead.
            var borderBrush = Application.Current.Resources["BorderBrush"] as System.Windows.Media.SolidColorBrush
                              ?? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.LightGray);

            LogContentPanel.Children.Add(MakeRow(
                new TextBlock { Text = "File",        Foreground = textBrush, FontWeight = System.Windows.FontWeights.Bold },
                new TextBlock { Text = "Size Before", Foreground = textBrush, FontWeight = System.Windows.FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right },
                new TextBlock { Text = "Size After",  Foreground = textBrush, FontWeight = System.Windows.FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right },
                new TextBlock { Text = "Result",      Foreground = textBrush, FontWeight = System.Windows.FontWeights.Bold },
                borderBrush,
                headerRow: true));

            // The header is added before this check, so an empty session still shows the column
            // titles above the message.
            if (records.Count == 0)
            {
                LogContentPanel.Children.Add(new TextBlock
                {
                    Text       = "(no records in this session)",
                    Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray),
                    Margin     = new Thickness(6, 6, 6, 6),
                });
                return;
            }

            // These brushes are created once and shared by every row.
            var grayBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Gray);
            var sizeBrush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.DeepSkyBlue);

            foreach (var rec in records)
            {
                // Only a result that starts with the check mark is green; anything else, including
                // an empty result, is red.
                var resultBrush = rec.Result.StartsWith("✓")
                    ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green)
                    : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Red);

                // File cell: timestamp, file name, then directory (grey like the timestamp)
                var fileCell = new StackPanel();
                fileCell.Children.Add(new TextBlock
                {
                    Text       = rec.Timestamp,
                    Foreground = grayBrush,
                    FontSize   = 11,
                });
                fileCell.Children.Add(new TextBlock
                {
                    Text         = rec.FileName,
                    Foreground   = textBrush,
                    FontWeight   = System.Windows.FontWeights.Bold,
                    TextWrapping = TextWrapping.Wrap,
                });
                fileCell.Children.Add(new TextBlock
                {
                    Text         = rec.Directory,
                    Foreground   = grayBrush,
                    FontSize     = 11,
                    TextWrapping = TextWrapping.Wrap,
                });

                // Result: separate summary from first code line (split on <br>)
                UIElement resultCell;
                // An ordinal search matches the literal tag regardless of culture.
                var brIndex = rec.Result.IndexOf("<br>", StringComparison.Ordinal);
                if (brIndex >= 0)
                {
                    var summaryPart = new TextBlock
                    {
                        Text         = rec.Result[..brIndex],
                        Foreground   = resultBrush,
                        TextWrapping = TextWrapping.Wrap,
                    };
                    var codePart = new TextBlock
                    {
                        Text         = rec.Result[(brIndex + 4)..],
                        Foreground   = grayBrush,
                        TextWrapping = TextWrapping.Wrap,
                        FontSize     = 11,
                    };
                    var resultPanel = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
                    resultPanel.Children.Add(summaryPart);
                    resultPanel.Children.Add(codePart);
                    resultCell = resultPanel;
                }
                else
                {
                    resultCell = new TextBlock
                    {
                        Text              = rec.Result,
                        Foreground        = resultBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                        TextWrapping      = TextWrapping.Wrap,
                    };
                }

                LogContentPanel.Children.Add(MakeRow(
                    fileCell,
                    new TextBlock
                    {
                        Text              = rec.SizeBefore,
                        Foreground        = sizeBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Right,
                    },
                    new TextBlock
                    {
                        Text              = rec.SizeAfter,
                        Foreground        = sizeBrush,
                        VerticalAlignment = VerticalAlignment.Center,
                        HorizontalAlignment = HorizontalAlignment.Right,
                    },
                    resultCell,
                    borderBrush,
                    headerRow: false));
            }
        }

        // Builds a row container with the same 4-column Grid as the header row,
        // guaranteeing column alignment. Vertical padding is 4px for the header
        // row and 6px for data rows.
        private static Border MakeRow(UIElement col0, UIElement col1, UIElement col2, UIElement col3,
                                       System.Windows.Media.SolidColorBrush borderBrush, bool headerRow)
        {
            // The first column takes whatever width is left after the fixed columns, which total
            // 420 units, so only the file column grows or shrinks with the page.
            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ColSizeBefore) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ColSizeAfter) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(ColResult) });

            var pad = new Thickness(6, 0, 6, 0);
            var c0 = Cell(col0, pad, borderBrush, right: true);   // right border on all but last
            var c1 = Cell(col1, pad, borderBrush, right: true);
            var c2 = Cell(col2, pad, borderBrush, right: true);
            var c3 = Cell(col3, pad, borderBrush, right: false);

            Grid.SetColumn(c0, 0); grid.Children.Add(c0);
            Grid.SetColumn(c1, 1); grid.Children.Add(c1);
            Grid.SetColumn(c2, 2); grid.Children.Add(c2);
            Grid.SetColumn(c3, 3); grid.Children.Add(c3);

            var verticalPad = headerRow ? 4.0 : 6.0;
            // Each row's bottom border draws the horizontal rule between rows, while the cells add
            // only the vertical rules.
            return new Border
            {
                BorderBrush     = borderBrush,
                BorderThickness = new Thickness(0, 0, 0, 1),
                Padding         = new Thickness(0, verticalPad, 0, verticalPad),
                Child           = grid,
            };
        }

        /// <summary>
        /// Wraps content in a padded border whose only possible edge is on its right, and that edge
        /// forms the vertical line between columns.
        /// </summary>
        private static Border Cell(UIElement content, Thickness padding,
                                   System.Windows.Media.SolidColorBrush borderBrush, bool right) =>
            new Border
            {
                Child           = content,
                Padding         = padding,
                BorderBrush     = borderBrush,
                BorderThickness = new Thickness(0, 0, right ? 1 : 0, 0),
            };
    }
}
