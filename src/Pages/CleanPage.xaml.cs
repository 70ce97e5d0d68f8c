/*
 * Lists drawing files (.dwg) picked by dialog or dropped from folders, shows each as a paragraph
 * in a rich text box, and runs them through FileProcessingService as a batch that can be stopped
 * or paused. The list is always rebuilt from scratch by UpdateFilesList out of _selectedFiles and
 * per-path dictionaries for status, sizes, times and error reasons, so handlers change those maps
 * and then call it, and mouse handlers map a hit paragraph back to a file by its block index.
 * ProcessButton_Click starts one async task per file, limited by a SemaphoreSlim sized from
 * GetMaxConcurrentFiles. Pausing parks tasks on a TaskCompletionSource, and a 500 ms timer redraws
 * the list during the run. In sequential mode the list follows the current file, and a manual
 * scroll delays that by two seconds. Each file that reaches the service adds a session record, and
 * the records go into a report written when the batch ends.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Threading;
using DrawFix.Services;

namespace DrawFix.Pages
{
    public partial class CleanPage : UserControl
    {
        /// <summary>
        /// One instance serves the availability check, the pub toggling around a batch and every
        /// per-file call.
        /// </summary>
        private FileProcessingService _processingService = new();
        private LoggingService _loggingService = new();
        /// <summary>
        /// True from the start of a batch until its finally block, and while true the process
        /// button acts as a stop button.
        /// </summary>
        private bool _isProcessing = false;
        /// <summary>
        /// Ordered paths, whose order is also the paragraph order, so block i of the document
        /// belongs to _selectedFiles[i]. Every add checks Contains first, and that check compares
        /// exact strings.
        /// </summary>
        private List<string> _selectedFiles = new();
        /// <summary>
        /// A path with no entry reads as Pending, because TryGetValue yields the enum default,
        /// which is the first member.
        /// </summary>
        private Dictionary<string, FileStatus> _fileStatuses = new();
        private Dictionary<string, long> _fileSizesBefore = new();
        private Dictionary<string, long> _fileSizesAfter = new();
        /// <summary>
        /// Set on each right button press and read by the context menu actions that follow it.
        /// </summary>
        private string? _rightClickedFile;
        /// <summary>
        /// Paths highlighted in the list. A Ctrl+click toggles one path and a plain click replaces
        /// the whole set.
        /// </summary>
        private readonly HashSet<string> _selectedInList = new();
        /// <summary>
        /// Created for each batch and disposed and nulled in its finally, so it is null while idle.
        /// </summary>
        private CancellationTokenSource? _cts;
        /// <summary>
        /// A new source is made for each pause, and completing it on resume or on stop wakes every
        /// task waiting in the pause loop.
        /// </summary>
        private TaskCompletionSource<bool>? _pauseTcs;
        private bool _isPaused = false;
        /// <summary>
        /// Cleared on every rebuild, because the rebuild throws away the old paragraphs.
        /// </summary>
        private Paragraph? _hoveredParagraph = null;
        /// <summary>
        /// Set before a scroll made in code, so that the ScrollChanged it raises is not taken for a
        /// user scroll.
        /// </summary>
        private bool _isProgrammaticScroll = false;
        private DispatcherTimer? _scrollRestoreTimer;
        private ScrollViewer? _filesListScrollViewer;
        /// <summary>
        /// -1 when no file is being followed. It is only set in sequential mode.
        /// </summary>
        private int _currentProcessingIndex = -1;
        private string? _currentProcessingFile;
        private List<SessionFileRecord> _sessionRecords = new();
        /// <summary>
        /// Guards _sessionRecords while a task appends its record.
        /// </summary>
        private readonly object _recordsLock = new();
        private DateTime _sessionStart;
        private Dictionary<string, DateTime> _fileStartTimes = new();
        private Dictionary<string, TimeSpan> _fileElapsedTimes = new();
        private Dictionary<string, string> _fileErrorReasons = new();
        /// <summary>
        /// Redraws the list while a batch runs, so that the elapsed clock of a Processing row keeps
        /// counting.
        /// </summary>
        private DispatcherTimer? _listRefreshTimer;
        /// <summary>
        /// The first argument is alpha, so hover (80) is fainter than selection (140).
        /// </summary>
        private static readonly SolidColorBrush HoverBrush = new SolidColorBrush(Color.FromArgb(80, 135, 206, 235));
        private static readonly SolidColorBrush SelectionBrush = new SolidColorBrush(Color.FromArgb(140, 51, 153, 255));

        /// <summary>
        /// Pending must stay the first member so that a file without an entry counts as not yet
        /// processed.
        /// </summary>
        private enum FileStatus { Pending, Processing, Success, Error }

        public CleanPage()
        {
            InitializeComponent();
            // Wire up auto-scroll and scroll-jump protection after the window's visual tree is ready.
            // ScrollViewer is a child of FilesListBox (already initialized), but searching for it
            // must be deferred until CleanPage is attached to the window's visual tree.
            Loaded += CleanPage_Loaded;
        }

        /// <summary>
        /// The restore timer is one-shot in effect, because its Tick stops it before recentring.
        /// </summary>
        private void CleanPage_Loaded(object sender, RoutedEventArgs e)
        {
            _scrollRestoreTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
            _scrollRestoreTimer.Tick += (_, _) =>
            {
                _scrollRestoreTimer.Stop();
                ScrollToProcessingFile();
            };

            // If the template has no ScrollViewer yet, manual scrolls are simply never detected.
            var scrollViewer = GetFilesListScrollViewer();
            if (scrollViewer != null)
                scrollViewer.ScrollChanged += FilesListScrollViewer_ScrollChanged;
        }

        /// <summary>
        /// Decides whether a vertical scroll came from the user, and if so restarts the two-second
        /// delay before the list jumps back to the current file.
        /// </summary>
        private void FilesListScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // ScrollChanged also fires for extent and viewport changes with no vertical movement,
            // and these happen on every list rebuild.
            if (e.VerticalChange == 0) return;

            // Skip protection for programmatic scrolls
            if (_isProgrammaticScroll)
            {
                // The flag is used up by exactly one scroll event.
                _isProgrammaticScroll = false;
                return;
            }

            // User scrolled manually — wait 2s before restoring
            _scrollRestoreTimer?.Stop();
            // Each further manual scroll restarts the two seconds, and nothing is scheduled when
            // no file is being followed.
            if (_currentProcessingIndex >= 0)
                _scrollRestoreTimer?.Start();
        }

        private void ScrollToProcessingFile()
        {
            if (_currentProcessingIndex < 0) return;
            var sv = GetFilesListScrollViewer();
            if (sv == null) return;

            // The row is looked up by file, because rows can be deleted from the list during a run.
            var para = FilesListBox.Document.Blocks.OfType<Paragraph>().ElementAtOrDefault(_selectedFiles.IndexOf(_currentProcessingFile!));
            // ElementAtOrDefault returns null for the -1 index that IndexOf gives for a removed
            // file, so the method quietly does nothing.
            if (para == null) return;

            // Ensure the document layout is up to date before measuring
            FilesListBox.UpdateLayout();

            // The character rectangle is measured relative to the control's visible area, which is
            // why it is added to the current offset.
            var charRect = para.ContentStart.GetCharacterRect(LogicalDirection.Forward);
            // The offset puts the paragraph's first character in the middle of the viewport. For
            // example, with offset 400, character top 300 and viewport height 200, the new offset
            // is 400 + 300 - 100 = 600. It is clamped to the scrollable range near the top and end.
            var targetOffset = Math.Clamp(sv.VerticalOffset + charRect.Top - sv.ViewportHeight / 2, 0, sv.ScrollableHeight);

            // An unchanged offset raises no ScrollChanged that would clear the flag.
            _isProgrammaticScroll = targetOffset != sv.VerticalOffset;
            sv.ScrollToVerticalOffset(targetOffset);
        }

        /// <summary>
        /// Only a found viewer is cached, so a null result lets a later call search again.
        /// </summary>
        private ScrollViewer? GetFilesListScrollViewer()
        {
            if (_filesListScrollViewer != null) return _filesListScrollViewer;
            _filesListScrollViewer = FindVisualChild<ScrollViewer>(FilesListBox);
            return _filesListScrollViewer;
        }

        /// <summary>
        /// A depth-first, pre-order search of the visual tree that returns the first T it reaches,
        /// or null.
        /// </summary>
        private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T match) return match;
                var descendant = FindVisualChild<T>(child);
                if (descendant != null) return descendant;
            }
            return null;
        }

        /// <summary>
        /// Maps a left click to a row and updates the highlighted set. Passing false means clicks
        /// away from any text find no paragraph.
        /// </summary>
        private void FilesListBox_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            var textPosition = FilesListBox.GetPositionFromPoint(e.GetPosition(FilesListBox), false);
            var para = textPosition?.Paragraph;
            if (para == null)
            {
                // A plain click on empty space clears the selection, while Ctrl keeps it.
                if ((Keyboard.Modifiers & ModifierKeys.Control) == 0)
                {
                    _selectedInList.Clear();
                    UpdateFilesList();
                }
                return;
            }

            int index = GetParagraphIndex(para);
            // Guards against blocks that have no matching file.
            if (index < 0 || index >= _selectedFiles.Count) return;

            string file = _selectedFiles[index];
            if ((Keyboard.Modifiers & ModifierKeys.Control) != 0)
            {
                if (_selectedInList.Contains(file))
                    _selectedInList.Remove(file);
                else
                    _selectedInList.Add(file);
            }
            else
            {
                _selectedInList.Clear();
                _selectedInList.Add(file);
            }

            UpdateFilesList();
            // Marking the event handled stops the rich text box from placing a caret or selecting
            // text on the click.
            e.Handled = true;
        }

        /// <summary>
        /// A linear scan of the blocks. It returns -1 for a paragraph that is no longer in the
        /// document, such as one from an earlier rebuild.
        /// </summary>
        private int GetParagraphIndex(Paragraph para)
        {
            int i = 0;
            foreach (var block in FilesListBox.Document.Blocks)
            {
                if (block == para) return i;
                i++;
            }
            return -1;
        }

        /// <summary>
        /// Gives the background a row should have when hover leaves it: the selection brush if its
        /// file is highlighted, otherwise none.
        /// </summary>
        private Brush? GetParagraphSelectionBackground(Paragraph para)
        {
            int index = GetParagraphIndex(para);
            if (index >= 0 && index < _selectedFiles.Count && _selectedInList.Contains(_selectedFiles[index]))
                return SelectionBrush;
            return null;
        }

        private void CopyFilePath_Click(object sender, RoutedEventArgs e)
        {
            if (_rightClickedFile != null)
                Clipboard.SetText(_rightClickedFile);
        }

        private void OpenFileLocation_Click(object sender, RoutedEventArgs e)
        {
            // The /select argument opens the folder with the file already highlighted.
            if (_rightClickedFile != null)
                Process.Start("explorer.exe", $"/select,\"{_rightClickedFile}\"");
        }

        private void AddFilesButton_Click(object sender, RoutedEventArgs e)
        {
            var dialog = new Microsoft.Win32.OpenFileDialog
            {
                Filter = "DWG Files (*.dwg)|*.dwg|All Files (*.*)|*.*",
                Multiselect = true,
                Title = "Select DWG files to process"
            };

            if (dialog.ShowDialog() == true)
            {
                // New paths are added at the end in dialog order, and paths already listed are
                // skipped.
                foreach (var file in dialog.FileNames)
                    if (!_selectedFiles.Contains(file)) _selectedFiles.Add(file);
                UpdateFilesList();
            }
        }

        /// <summary>
        /// Empties the list and every per-file map, so nothing from earlier runs is shown.
        /// </summary>
        private void ClearListButton_Click(object sender, RoutedEventArgs e)
        {
            _selectedFiles.Clear();
            _fileStatuses.Clear();
            _fileSizesBefore.Clear();
            _fileSizesAfter.Clear();
            _selectedInList.Clear();
            _fileStartTimes.Clear();
            _fileElapsedTimes.Clear();
            _fileErrorReasons.Clear();
            UpdateFilesList();
        }

        private void FilesListBox_DragOver(object sender, DragEventArgs e)
        {
            // Only file drops are accepted. Anything else shows the no-drop cursor.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
            e.Handled = true;
        }

        /// <summary>
        /// Folders are searched recursively for *.dwg files. Single files are taken only when their
        /// extension is .dwg, in any case, and other dropped items are ignored.
        /// </summary>
        private void FilesListBox_Drop(object sender, DragEventArgs e)
        {
            e.Handled = true;
            if (!e.Data.GetDataPresent(DataFormats.FileDrop)) return;
            foreach (string path in (string[])e.Data.GetData(DataFormats.FileDrop)!)
            {
                if (Directory.Exists(path))
                {
                    foreach (var file in Directory.GetFiles(path, "*.dwg", SearchOption.AllDirectories))
                        if (!_selectedFiles.Contains(file)) _selectedFiles.Add(file);
                }
                else if (File.Exists(path) && Path.GetExtension(path).Equals(".dwg", StringComparison.OrdinalIgnoreCase))
                {
                    if (!_selectedFiles.Contains(path)) _selectedFiles.Add(path);
                }
            }
            UpdateFilesList();
        }

        /// <summary>
        /// Keeps one row painted with the hover brush and sets the hand cursor over file rows.
        /// </summary>
        private void FilesListBox_MouseMove(object sender, MouseEventArgs e)
        {
            var textPosition = FilesListBox.GetPositionFromPoint(e.GetPosition(FilesListBox), false);
            var para = textPosition?.Paragraph;

            // Same row as before, so only the cursor is refreshed and no brush is repainted.
            if (para == _hoveredParagraph)
            {
                FilesListBox.Cursor = _hoveredParagraph != null ? Cursors.Hand : Cursors.Arrow;
                return;
            }

            // The row being left gets its selection background back rather than none.
            if (_hoveredParagraph != null)
                _hoveredParagraph.Background = GetParagraphSelectionBackground(_hoveredParagraph);

            if (para == null)
            {
                _hoveredParagraph = null;
                FilesListBox.Cursor = Cursors.Arrow;
                return;
            }

            // If the paragraph is not found, index ends at the block count, which equals the file
            // count after a rebuild, so the check below rejects it.
            int index = 0;
            foreach (var block in FilesListBox.Document.Blocks)
            {
                if (block == para) break;
                index++;
            }

            if (index < _selectedFiles.Count)
            {
                _hoveredParagraph = para;
                _hoveredParagraph.Background = HoverBrush;
                FilesListBox.Cursor = Cursors.Hand;
            }
            else
            {
                _hoveredParagraph = null;
                FilesListBox.Cursor = Cursors.Arrow;
            }
        }

        private void FilesListBox_MouseLeave(object sender, MouseEventArgs e)
        {
            if (_hoveredParagraph != null)
            {
                _hoveredParagraph.Background = GetParagraphSelectionBackground(_hoveredParagraph);
                _hoveredParagraph = null;
            }
            FilesListBox.Cursor = Cursors.Arrow;
        }

        /// <summary>
        /// Finds the file under the right click and sets the context menu items before the menu
        /// opens. Passing true snaps to the nearest text.
        /// </summary>
        private void FilesListBox_PreviewMouseRightButtonDown(object sender, MouseButtonEventArgs e)
        {
            _rightClickedFile = null;
            var textPosition = FilesListBox.GetPositionFromPoint(e.GetPosition(FilesListBox), true);
            if (textPosition == null) return;

            var para = textPosition.Paragraph;
            if (para == null) return;

            int index = 0;
            foreach (var block in FilesListBox.Document.Blocks)
            {
                if (block == para) break;
                index++;
            }

            if (index < _selectedFiles.Count)
                _rightClickedFile = _selectedFiles[index];

            // The highlighted set takes priority over the clicked row. For example, with 3 rows
            // highlighted the item reads "Delete 3 files from list", even when the row that was
            // right-clicked is not one of them.
            int deleteCount = _selectedInList.Count > 0 ? _selectedInList.Count : (_rightClickedFile != null ? 1 : 0);
            CopyFilePathMenuItem.IsEnabled = _rightClickedFile != null;
            OpenFileLocationMenuItem.IsEnabled = _rightClickedFile != null;
            DeleteFromListMenuItem.IsEnabled = deleteCount > 0;
            DeleteFromListMenuItem.Header = deleteCount > 1
                ? $"Delete {deleteCount} files from list"
                : "Delete from list";
        }

        /// <summary>
        /// Removes the highlighted files, or else the right-clicked one, from the list.
        /// </summary>
        private void DeleteFromList_Click(object sender, RoutedEventArgs e)
        {
            var files = _selectedInList.Count > 0
                ? _selectedInList.ToList()
                : _rightClickedFile != null
                    ? new List<string> { _rightClickedFile }
                    : null;
            if (files == null) return;
            foreach (var file in files)
            {
                _fileStatuses.Remove(file);
                _fileSizesAfter.Remove(file);
                // Running tasks check _selectedFiles.Contains before they write a status, so a
                // removed file stays out of the list.
                _selectedFiles.Remove(file);
            }
            _selectedInList.Clear();
            _rightClickedFile = null;
            UpdateFilesList();
        }

        private void DeleteMenuItem_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Rebuilds every paragraph from the current maps and updates the drop hint and the count
        /// label.
        /// </summary>
        private void UpdateFilesList()
        {
            // The old paragraphs are discarded below, so a stale hover reference must not outlive
            // them.
            _hoveredParagraph = null;
            FilesListBox.Document.Blocks.Clear();
            // Uses the application's TextBrush resource and falls back to black when that resource
            // is missing or is not a solid brush.
            var brush = Application.Current.Resources["TextBrush"] as SolidColorBrush ?? new SolidColorBrush(Colors.Black);
            DropHintText.Visibility = _selectedFiles.Count == 0
                ? Visibility.Visible
                : Visibility.Collapsed;
            if (_selectedFiles.Count > 0)
            {
                foreach (var file in _selectedFiles)
                {
                    string dir = Path.GetDirectoryName(file) ?? "";
                    string name = Path.GetFileName(file);
                    _fileStatuses.TryGetValue(file, out var status);
                    string sizePart = "";
                    // A successful file shows "before → after" sizes. Any other file shows its
                    // current size on disk, which is read again on every rebuild. For example,
                    // 2,048,000 bytes shows as " (2000.0 KB)".
                    if (status == FileStatus.Success && _fileSizesAfter.TryGetValue(file, out var sizeAfter))
                        sizePart = _fileSizesBefore.TryGetValue(file, out var sizeBefore)
                            ? $" ({FormatSizeKB(sizeBefore)} → {FormatSizeKB(sizeAfter)})"
                            : $" ({FormatSizeKB(sizeAfter)})";
                    else if (File.Exists(file))
                        sizePart = $" ({FormatSizeKB(new FileInfo(file).Length)})";

                    var sizeBrush = new SolidColorBrush(Colors.Gray);

                    var paragraph = new Paragraph { Margin = new Thickness(0, 3, 0, 3) };

                    if (_selectedInList.Contains(file))
                        paragraph.Background = SelectionBrush;

                    // A local helper that appends one 12-point run, bold if asked, to the
                    // paragraph being built.
                    void AddRun(string text, Brush foreground, bool bold = false)
                    {
                        var run = new Run(text) { Foreground = foreground, FontSize = 12 };
                        if (bold) run.FontWeight = FontWeights.Bold;
                        paragraph.Inlines.Add(run);
                    }

                    string dirPart = dir + Path.DirectorySeparatorChar;
                    switch (status)
                    {
                        // Elapsed time is computed live from the stored start, so each 500 ms
                        // redraw advances it. A start 90 s ago shows "00:01:30".
                        case FileStatus.Processing:
                            var elapsed = _fileStartTimes.TryGetValue(file, out var start)
                                ? DateTime.Now - start
                                : TimeSpan.Zero;
                            AddRun(dirPart, brush, true);
                            AddRun(name, brush, true);
                            AddRun(sizePart, sizeBrush);
                            AddRun($" (Processing... {FormatHMS(elapsed)})", new SolidColorBrush(Colors.DeepSkyBlue));
                            break;
                        case FileStatus.Success:
                            var successBrush = new SolidColorBrush(Colors.Green);
                            AddRun("✓ ", successBrush, true);
                            AddRun(dirPart, sizeBrush);
                            AddRun(name, successBrush, true);
                            AddRun(sizePart, sizeBrush);
                            if (_fileElapsedTimes.TryGetValue(file, out var t))
                                AddRun($" (✓ Processed in {FormatHMS(t)})", successBrush);
                            break;
                        case FileStatus.Error:
                            var errorBrush = new SolidColorBrush(Colors.Red);
                            AddRun("✗ ", errorBrush, true);
                            AddRun(dirPart, sizeBrush);
                            AddRun(name, errorBrush, true);
                            AddRun(sizePart, sizeBrush);
                            // A missing reason shows as "Failed". With reason "Timeout" and 5
                            // minutes elapsed, the suffix is " (Timeout... 00:05:00)".
                            string reason = _fileErrorReasons.TryGetValue(file, out var r) ? r : "Failed";
                            string reasonSuffix = _fileElapsedTimes.TryGetValue(file, out var rt)
                                ? $" ({reason}... {FormatHMS(rt)})"
                                : $" ({reason})";
                            AddRun(reasonSuffix, errorBrush);
                            break;
                        default:
                            AddRun(dirPart, sizeBrush);
                            AddRun(name, brush, true);
                            AddRun(sizePart, sizeBrush);
                            break;
                    }

                    FilesListBox.Document.Blocks.Add(paragraph);
                }
            }
            // With exactly one success the label reads "1 file fixed" whatever the total. For 3
            // successes out of 10 it reads "3 of 10 files fixed", and with none it reads "10
            // files", or "1 file" for a single file.
            int totalCount = _selectedFiles.Count;
            int fixedCount = _fileStatuses.Values.Count(s => s == FileStatus.Success);
            FileCountLabel.Text = fixedCount == 1 ? "1 file fixed" :
                                  fixedCount > 0 ? $"{fixedCount} of {totalCount} files fixed" :
                                  $"{totalCount} file{(totalCount != 1 ? "s" : "")}";
        }

        /// <summary>
        /// Starts a batch, or stops the running one. Tasks for up to maxConcurrent files run at
        /// once, and their continuations resume on the UI thread because no ConfigureAwait is used,
        /// so the maps and counters are only touched there.
        /// </summary>
        private async void ProcessButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isProcessing)
            {
                // Stopping also completes any pause, so parked tasks wake up, see the cancelled
                // token and exit.
                _cts?.Cancel();
                if (_isPaused) { _isPaused = false; _pauseTcs?.TrySetResult(true); }
                FileProcessingService.KillProcessesStatic();
                return;
            }

            if (_selectedFiles.Count == 0)
            {
                MessageBox.Show("No files selected. Please add DWG files to process.",
                    "DrawFix", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }

            if (!_processingService.IsAutoCADAvailable)
            {
                MessageBox.Show(
                    "AutoCAD not found.\n\nDrawFix looks for AutoCAD 2020 or later at:\n" +
                    @"C:\Program Files\Autodesk\AutoCAD {year}" + "\n\n" +
                    "Please make sure AutoCAD is installed correctly.",
                    "DrawFix — AutoCAD not found",
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            // The flag is set before any await, so a second click arriving during the run is
            // treated as stop.
            _isProcessing = true;
            _cts = new CancellationTokenSource();
            var token = _cts.Token;

            // Refresh the file list periodically while processing
            _listRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(500) };
            _listRefreshTimer.Tick += (_, _) => { UpdateFilesList(); };
            _listRefreshTimer.Start();

            ProcessButton.Content = "Stop processing";
            PauseButton.IsEnabled = true;
            AddFilesButton.IsEnabled = false;
            ClearListButton.IsEnabled = false;

            // Results from a previous batch are cleared so that every row starts as Pending.
            _fileStatuses.Clear();
            _fileSizesBefore.Clear();
            _fileSizesAfter.Clear();
            _selectedInList.Clear();
            _fileStartTimes.Clear();
            _fileElapsedTimes.Clear();
            _fileErrorReasons.Clear();
            UpdateFilesList();
            ProcessProgressBar.Value = 0;
            _sessionRecords.Clear();
            _sessionStart = DateTime.Now;
            _loggingService.StartLog(_sessionStart);

            AppendStatusMessage("Checking for running processes...");
            // Leftover processes are killed before the run. DisableAutomaticPub here is paired
            // with RestoreAutomaticPub in the finally block.
            FileProcessingService.KillProcessesStatic();
            _processingService.DisableAutomaticPub();

            // More than one slot means parallel mode: messages carry a file number prefix, the
            // list does not follow a file, the bar stays determinate, and there is no 2 s gap
            // between files.
            int maxConcurrent = FileProcessingService.GetMaxConcurrentFiles();
            bool isParallel = maxConcurrent > 1;

            try
            {
                // A snapshot, so adding or deleting rows during the run does not change which
                // files are processed.
                var filesToProcess = _selectedFiles.ToList();
                int totalFiles = filesToProcess.Count;
                int completedCount = 0;
                using var semaphore = new SemaphoreSlim(maxConcurrent, maxConcurrent);

                var tasks = filesToProcess.Select(async (inputFile, i) =>
                {
                    // Tracks whether this task owns a slot right now, so the finally releases one
                    // only when it does.
                    bool semaphoreHeld = false;
                    try
                    {
                        // When cancelled, this wait throws OperationCanceledException, which ends
                        // up in the catch around WhenAll.
                        await semaphore.WaitAsync(token);
                        semaphoreHeld = true;

                        if (token.IsCancellationRequested) return;

                        // Release the slot while paused and re-acquire it on resume
                        while (_isPaused && _pauseTcs != null)
                        {
                            semaphore.Release();
                            semaphoreHeld = false;
                            await _pauseTcs.Task;
                            if (token.IsCancellationRequested) return;
                            await semaphore.WaitAsync(token);
                            semaphoreHeld = true;
                        }

                        if (token.IsCancellationRequested) return;

                        int fileNum = i + 1;
                        string prefix = isParallel ? $"[{fileNum}] " : "";

                        AppendStatusMessage($"\n=== File {fileNum}/{totalFiles}: {inputFile} ===", Colors.Gray);

                        // A missing file counts toward progress and is marked "Not found", but it
                        // writes no session record.
                        if (!File.Exists(inputFile))
                        {
                            _fileErrorReasons[inputFile] = "Not found";
                            _fileStatuses[inputFile] = FileStatus.Error;
                            UpdateFilesList();
                            AppendStatusMessage("✗ File not found: " + Path.GetFileName(inputFile), Colors.Red);
                            // Integer percent. For example, the 2nd of 3 files gives 200 / 3 = 66.
                            ProcessProgressBar.Value = (++completedCount) * 100 / totalFiles;
                            return;
                        }

                        // A file deleted from the list during the run gets no status back.
                        if (_selectedFiles.Contains(inputFile)) _fileStatuses[inputFile] = FileStatus.Processing;
                        _fileStartTimes[inputFile] = DateTime.Now;
                        // Only sequential mode has one current file to follow and scroll to.
                        if (!isParallel) { _currentProcessingIndex = i; _currentProcessingFile = inputFile; }
                        UpdateFilesList();
                        if (!isParallel) ScrollToProcessingFile();

                        long sizeBeforeBytes = new FileInfo(inputFile).Length;
                        _fileSizesBefore[inputFile] = sizeBeforeBytes;
                        AppendStatusMessage(prefix + $"Size before: {FormatSize(sizeBeforeBytes)}", Colors.DeepSkyBlue);

                        var fileStopwatch = Stopwatch.StartNew();
                        bool silent = SettingsPage.GetSilentMode();
                        // A single file gives no finer progress, so the bar animates until the
                        // service returns.
                        if (!isParallel) ProcessProgressBar.IsIndeterminate = true;

                        bool usedRecovery = false;
                        bool timedOut = false;
                        // Stays -1 in the record unless the run succeeds and the file still exists
                        // afterwards.
                        long sizeAfterForRec = -1;
                        var fileStartTime = DateTime.Now;
                        // Progress text may start with "[bold]", which is six characters and is
                        // stripped. A "(with recovery)" or any "timeout" text sets the flags
                        // stored in the session record.
                        var progress = new Progress<string>(status =>
                        {
                            bool bold = status.StartsWith("[bold]");
                            if (bold) status = status.Substring(6);
                            if (status.Contains("(with recovery)")) usedRecovery = true;
                            if (status.IndexOf("timeout", StringComparison.OrdinalIgnoreCase) >= 0) timedOut = true;
                            string msg = isParallel ? prefix + status : status;
                            // Messages starting with ✓ are shown green and those starting with ✗
                            // red, and the parallel prefix is added only to the logged text.
                            if (status.StartsWith("✓"))
                                AppendStatusMessage(msg, Colors.Green, bold);
                            else if (status.StartsWith("✗"))
                                AppendStatusMessage(msg, Colors.Red, bold);
                            else
                                AppendStatusMessage(msg, null, bold);
                        });

                        bool success = await _processingService.ProcessFileAsync(
                            inputFile, progress, silent);

                        if (!isParallel) ProcessProgressBar.IsIndeterminate = false;

                        fileStopwatch.Stop();
                        // Stored for both outcomes, so failed rows can show their duration too.
                        _fileElapsedTimes[inputFile] = fileStopwatch.Elapsed;
                        if (success && File.Exists(inputFile))
                        {
                            long sizeAfter = new FileInfo(inputFile).Length;
                            sizeAfterForRec = sizeAfter;
                            _fileSizesAfter[inputFile] = sizeAfter;
                            AppendStatusMessage(prefix + $"Size after:  {FormatSize(sizeAfter)}", Colors.DeepSkyBlue);
                        }
                        AppendStatusMessage(prefix + $"Time: {FormatElapsed(fileStopwatch.Elapsed)}", Colors.DeepSkyBlue);

                        lock (_recordsLock)
                        {
                            _sessionRecords.Add(new SessionFileRecord
                            {
                                StartTime = fileStartTime,
                                FilePath = inputFile,
                                SizeBefore = sizeBeforeBytes,
                                SizeAfter = sizeAfterForRec,
                                Success = success,
                                UsedRecovery = usedRecovery,
                                TimedOut = timedOut,
                                Elapsed = fileStopwatch.Elapsed
                            });
                        }
                        // Cancellation is named first, then timeout, so a run stopped during a
                        // timeout is shown as "Cancelled".
                        if (!success)
                            _fileErrorReasons[inputFile] = token.IsCancellationRequested ? "Cancelled"
                                : timedOut ? "Timeout" : "Failed";
                        if (_selectedFiles.Contains(inputFile))
                            _fileStatuses[inputFile] = success ? FileStatus.Success : FileStatus.Error;
                        UpdateFilesList();
                        ProcessProgressBar.Value = (++completedCount) * 100 / totalFiles;

                        // Sequential mode waits 2 s between files. The wait is skipped after the
                        // last file or once stopped, and a cancel during it ends the task quietly,
                        // with the finally still releasing the slot.
                        if (!isParallel && completedCount < totalFiles && !token.IsCancellationRequested)
                        {
                            try { await Task.Delay(2000, token); } catch (OperationCanceledException) { return; }
                        }
                    }
                    finally
                    {
                        if (semaphoreHeld) semaphore.Release();
                    }
                }).ToList();

                // Cancellation from any task is absorbed here, while other exceptions reach the
                // outer catch.
                try { await Task.WhenAll(tasks); } catch (OperationCanceledException) { }

                _currentProcessingIndex = -1;
                if (token.IsCancellationRequested)
                    AppendStatusMessage("\n=== Processing stopped by user ===", Colors.Orange);
                else
                    AppendStatusMessage($"\n=== Batch complete: {totalFiles} file(s) processed ===", Colors.Gray);
            }
            catch (Exception ex)
            {
                AppendStatusMessage($"✗ Error: {ex.Message}", Colors.Red);
            }
            finally
            {
                // Runs after both completion and stop, restoring buttons, progress, timers and pub
                // settings, and it writes the report even for a partly processed batch.
                _isProcessing = false;
                _isPaused = false;
                _cts?.Dispose();
                _cts = null;
                ProcessButton.Content = "Start processing";
                PauseButton.Content = "Pause processing";
                PauseButton.IsEnabled = false;
                AddFilesButton.IsEnabled = true;
                ClearListButton.IsEnabled = true;
                _currentProcessingIndex = -1;
                ProcessProgressBar.IsIndeterminate = false;
                ProcessProgressBar.Value = 0;
                _listRefreshTimer?.Stop();
                _listRefreshTimer = null;
                _processingService.RestoreAutomaticPub();
                // The report gets the records gathered so far, before the log is closed.
                _loggingService.WriteMarkdownReport(_sessionRecords, _sessionStart);
                _loggingService.EndLog();
            }
        }

        /// <summary>
        /// Toggles pause. A pause only holds tasks that reach the pause loop, so a file already
        /// inside ProcessFileAsync runs to its end.
        /// </summary>
        private void PauseButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isPaused)
            {
                _isPaused = false;
                _pauseTcs?.TrySetResult(true);
                PauseButton.Content = "Pause processing";
                return;
            }
            _isPaused = true;
            // A fresh source each time, because a completed one would let waiting tasks go
            // straight through.
            _pauseTcs = new TaskCompletionSource<bool>();
            PauseButton.Content = "Resume processing";
        }

        /// <summary>
        /// Always in kilobytes with one decimal. For example, 1536 bytes gives "1.5 KB".
        /// </summary>
        private static string FormatSizeKB(long bytes) =>
            $"{bytes / 1024.0:F1} KB";

        /// <summary>
        /// Picks MB, KB or bytes by size. For example, 3,145,728 gives "3.00 MB (3,145,728 bytes)"
        /// and 500 gives "500 bytes". The thousands separators follow the current culture.
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes >= 1024 * 1024)
                return $"{bytes / 1048576.0:F2} MB ({bytes:N0} bytes)";
            if (bytes >= 1024)
                return $"{bytes / 1024.0:F1} KB ({bytes:N0} bytes)";
            return $"{bytes} bytes";
        }

        /// <summary>
        /// For example, 3725 s gives "1h 2m 5s", 75 s gives "1m 15s" and 12.34 s gives "12.3s".
        /// </summary>
        private static string FormatElapsed(TimeSpan elapsed)
        {
            if (elapsed.TotalHours >= 1)
                return $"{(int)elapsed.TotalHours}h {elapsed.Minutes}m {elapsed.Seconds}s";
            if (elapsed.TotalMinutes >= 1)
                return $"{elapsed.Minutes}m {elapsed.Seconds}s";
            return $"{elapsed.TotalSeconds:F1}s";
        }

        /// <summary>
        /// Hours are total hours and do not wrap at a day, so 26 h 3 min gives "26:03:00".
        /// </summary>
        private static string FormatHMS(TimeSpan t) =>
            $"{(int)t.TotalHours:D2}:{t.Minutes:D2}:{t.Seconds:D2}";

        /// <summary>
        /// Writes the message text to the session log. A call made off the UI thread is marshalled
        /// to it and waits until the write finishes.
        /// </summary>
        private void AppendStatusMessage(string message, Color? color = null, bool bold = false)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => _loggingService.WriteLine(message));
                return;
            }
            _loggingService.WriteLine(message);
        }
    }
}
