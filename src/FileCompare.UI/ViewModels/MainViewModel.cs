/*
 * Runs a two-file comparison window: setting or browsing either path starts a background run of
 * FileComparer, whose rows are copied into Results in batches while a progress value and per-file
 * loading flags are published. Summary statistics, a timestamped event log, a DiffType filter on
 * the default collection view and a case-insensitive text search are all derived from Results.
 * Search keeps row indexes into Results plus a cursor into that list, and both are cleared
 * whenever a comparison starts. One CancellationTokenSource per run lets a new file selection or
 * Cancel abandon the run in flight, while _isComparing makes a new Compare wait for the previous
 * one to finish. Export writes every row of Results, ignoring the filter, to a CSV file.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Data;
using System.Windows.Input;
using FileCompare.Core;
using FileCompare.Infrastructure;
using FileCompare.UI.Commands;
using FileCompare.UI.Views;
using FileCompare.ViewModels;
using Microsoft.Win32;

namespace FileCompare.UI.ViewModels
{
    public class MainViewModel : ViewModelBase
    {
        /// <summary>
        /// LogEvent drops the oldest entry once the count passes this, so the log never holds more
        /// than 500 lines.
        /// </summary>
        private const int MAX_EVENT_LOGS = 500;
        private const int COLLECTION_BATCH_SIZE = 2000;

        private string _filePath1 = string.Empty;
        private string _filePath2 = string.Empty;
        private long _file1Size;
        private int _file1Words;
        private int _file1Lines;
        private int _file1Same;
        private int _file1Diff;
        private long _file2Size;
        private int _file2Words;
        private int _file2Lines;
        private int _file2Same;
        private int _file2Diff;
        /// <summary>
        /// Marks that the "loaded" line for the current selection is already logged, so re-running
        /// a comparison of the same file adds no repeat; BrowseFile, Cancel and the
        /// ResetFile*LogFlag methods clear it.
        /// </summary>
        private bool _file1AlreadyLogged;
        private bool _file2AlreadyLogged;
        private bool _hasFile1;
        private bool _hasFile2;
        /// <summary>
        /// Each Compare run gets a new source after cancelling the previous one; BrowseFile and
        /// Cancel cancel whichever run is current.
        /// </summary>
        private CancellationTokenSource? _cancellationTokenSource;

        /// <summary>
        /// True from the start of a Compare until its finally block; a later Compare polls until it
        /// drops back to false.
        /// </summary>
        private bool _isComparing = false;
        /// <summary>
        /// While true, the FilePath setters do not start a comparison; only Cancel sets it, for the
        /// length of its reset.
        /// </summary>
        private bool _suppressAutoCompare;
        private ResultFilter _currentFilter = ResultFilter.All;
        private ICollectionView? _resultsView;
        private string _searchText = string.Empty;
        /// <summary>
        /// Position in _matchedIndexes of the selected match, or -1 when none is selected.
        /// </summary>
        private int _currentMatchIndex = -1;
        /// <summary>
        /// Indexes into Results, not the filtered view, with one entry per occurrence: a row
        /// containing the term twice is listed twice and visited twice.
        /// </summary>
        private readonly List<int> _matchedIndexes = new();
        private CompareResult? _currentSearchResult;
        private CompareResult? _scrollTarget;
        /// <summary>
        /// Holds "File1", "File2" or empty, and decides which of IsFile1Loading and IsFile2Loading
        /// reports true while loading is visible.
        /// </summary>
        private string _currentLoadingFile = string.Empty;

        private int _loadingProgressValue;

        /// <summary>
        /// Besides its own notification, the setter re-raises every computed button flag through
        /// UpdateButtonStates.
        /// </summary>
        public bool HasFile1
        {
            get => _hasFile1;
            set
            {
                _hasFile1 = value;
                OnPropertyChanged(nameof(HasFile1));
                UpdateButtonStates();
            }
        }

        public bool HasFile2
        {
            get => _hasFile2;
            set
            {
                _hasFile2 = value;
                OnPropertyChanged(nameof(HasFile2));
                UpdateButtonStates();
            }
        }

        /// <summary>
        /// Compare and cancel need at least one existing file; the three filter buttons need both.
        /// </summary>
        public bool IsCompareEnabled => HasFile1 || HasFile2;
        public bool IsCancelEnabled => HasFile1 || HasFile2;
        public bool IsShowAllEnabled => HasFile1 && HasFile2;
        public bool IsShowSameEnabled => HasFile1 && HasFile2;
        public bool IsShowDiffEnabled => HasFile1 && HasFile2;

        public string File1Size => FormatSize(_file1Size);
        public int File1Words => _file1Words;
        public int File1Lines => _file1Lines;
        public int File1Same => _file1Same;
        public int File1Diff => _file1Diff;

        public string File2Size => FormatSize(_file2Size);
        public int File2Words => _file2Words;
        public int File2Lines => _file2Lines;
        public int File2Same => _file2Same;
        public int File2Diff => _file2Diff;
        public int ActiveMatchIndex => _currentMatchIndex;

        /// <summary>
        /// HasFile1 records whether the file exists at assignment time; then, unless suppressed, a
        /// comparison starts when either path exists. The returned task is not awaited, so the
        /// setter returns before the run ends, and failures are caught inside Compare.
        /// </summary>
        public string FilePath1
        {
            get => _filePath1;
            set
            {
                _filePath1 = value;
                OnPropertyChanged(nameof(FilePath1));
                HasFile1 = !string.IsNullOrEmpty(value) && File.Exists(value);
                
                if (!_suppressAutoCompare && CanCompare())
                    Compare();
            }
        }

        /// <summary>
        /// Mirrors FilePath1 for the second file, including the automatic comparison.
        /// </summary>
        public string FilePath2
        {
            get => _filePath2;
            set
            {
                _filePath2 = value;
                OnPropertyChanged(nameof(FilePath2));
                HasFile2 = !string.IsNullOrEmpty(value) && File.Exists(value);
                
                if (!_suppressAutoCompare && CanCompare())
                    Compare();
            }
        }

        private void UpdateButtonStates()
        {
            OnPropertyChanged(nameof(IsCompareEnabled));
            OnPropertyChanged(nameof(IsCancelEnabled));
            OnPropertyChanged(nameof(IsShowAllEnabled));
            OnPropertyChanged(nameof(IsShowSameEnabled));
            OnPropertyChanged(nameof(IsShowDiffEnabled));
        }

        /// <summary>
        /// Created on first read as the default view of Results with FilterResults attached; since
        /// it is the default view, any binding to Results is filtered the same way.
        /// </summary>
        public ICollectionView ResultsView
        {
            get
            {
                if (_resultsView == null)
                {
                    _resultsView = CollectionViewSource.GetDefaultView(Results);
                    _resultsView.Filter = FilterResults;
                }
                return _resultsView;
            }
        }

        public ObservableCollection<CompareResult> Results { get; } = new();
        public ObservableCollection<string> EventLogs { get; } = new();

        /// <summary>
        /// Every assignment reruns the search over all rows and resets the selection to the first
        /// match.
        /// </summary>
        public string SearchText
        {
            get => _searchText;
            set
            {
                _searchText = value;
                OnPropertyChanged(nameof(SearchText));
                UpdateSearchResults();
            }
        }

        public int SearchCount => _matchedIndexes.Count;

        /// <summary>
        /// Uses LineNumber1 when it is positive and otherwise LineNumber2; reports 0 while no match
        /// is selected.
        /// </summary>
        public int CurrentSearchLine
        {
            get
            {
                if (_currentSearchResult == null)
                    return 0;

                return _currentSearchResult.LineNumber1 > 0
                    ? _currentSearchResult.LineNumber1
                    : _currentSearchResult.LineNumber2;
            }
        }

        public CompareResult? CurrentSearchResult
        {
            get => _currentSearchResult;
            set
            {
                _currentSearchResult = value;
                OnPropertyChanged(nameof(CurrentSearchResult));
                OnPropertyChanged(nameof(CurrentSearchLine));
            }
        }

        /// <summary>
        /// Assigned together with CurrentSearchResult on every navigation step, but raised as its
        /// own property.
        /// </summary>
        public CompareResult? ScrollTarget
        {
            get => _scrollTarget;
            set
            {
                _scrollTarget = value;
                OnPropertyChanged(nameof(ScrollTarget));
            }
        }

        /// <summary>
        /// One-based display of the cursor: with _currentMatchIndex 0 and three matches this gives
        /// "1/3".
        /// </summary>
        public string SearchProgress
        {
            get
            {
                if (_matchedIndexes.Count == 0 || _currentMatchIndex < 0)
                    return "0/0";

                return $"{_currentMatchIndex + 1}/{_matchedIndexes.Count}";
            }
        }

        public ICommand BrowseFile1Command { get; }
        public ICommand BrowseFile2Command { get; }
        public ICommand CompareCommand { get; }
        public ICommand CancelCommand { get; }
        public ICommand ShowAllCommand { get; }
        public ICommand ShowDiffCommand { get; }
        public ICommand ShowSameCommand { get; }
        public ICommand SearchNextCommand { get; }
        public ICommand SearchPreviousCommand { get; }
        public ICommand HelpCommand { get; }
        public event EventHandler? FocusSearchBoxRequested;

        public ICommand FocusSearchCommand { get; }

        public ICommand ExportCommand { get; }

        /// <summary>
        /// Compare is enabled by CanCompare, both search steps need more than one match, and export
        /// needs at least one row. The compare lambda is async, so Execute returns at its first
        /// await.
        /// </summary>
        public MainViewModel()
        {
            BrowseFile1Command = new RelayCommand(_ => BrowseFile(true));
            BrowseFile2Command = new RelayCommand(_ => BrowseFile(false));

            CompareCommand = new RelayCommand(async _ => await Compare(), _ => CanCompare());
            CancelCommand = new RelayCommand(_ => Cancel());

            SearchNextCommand = new RelayCommand(_ => SearchNext(), _ => SearchCount > 1);
            SearchPreviousCommand = new RelayCommand(_ => SearchPrevious(), _ => SearchCount > 1);

            ShowAllCommand = new RelayCommand(_ => ApplyFilter(ResultFilter.All));
            ShowDiffCommand = new RelayCommand(_ => ApplyFilter(ResultFilter.Diff));
            ShowSameCommand = new RelayCommand(_ => ApplyFilter(ResultFilter.Same));

            HelpCommand = new RelayCommand(_ => ShowHelp());
            FocusSearchCommand = new RelayCommand(_ => FocusSearchBox());

            ExportCommand = new RelayCommand(
                _ => ExportToCsv(),
                _ => Results.Count > 0);
        }

        /// <summary>
        /// Raises an event for subscribers to act on; the view model itself changes nothing.
        /// </summary>
        private void FocusSearchBox()
        {
            FocusSearchBoxRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Opens the help window modally, owned by the application's main window.
        /// </summary>
        private void ShowHelp()
        {
            var helpWindow = new HelpWindow();
            helpWindow.Owner = Application.Current.MainWindow;
            helpWindow.ShowDialog();
        }

        /// <summary>
        /// Does nothing if the dialog is dismissed. The current run is cancelled before the path is
        /// assigned so that it exits and releases _isComparing for the run the setter starts. The
        /// log flag and _currentLoadingFile are set first because that new run reads them.
        /// </summary>
        private void BrowseFile(bool isFile1)
        {
            var dlg = new OpenFileDialog();
            if (dlg.ShowDialog() != true) return;

            string path = dlg.FileName;

            _cancellationTokenSource?.Cancel();

            if (isFile1)
            {
                _file1AlreadyLogged = false;
                LogEvent($"File 1 loading.. \"{path}\"");
                _currentLoadingFile = "File1";
                FilePath1 = path;
            }
            else
            {
                _file2AlreadyLogged = false;
                LogEvent($"File 2 loading.. \"{path}\"");
                _currentLoadingFile = "File2";
                FilePath2 = path;
            }
        }

        /// <summary>
        /// True when at least one path exists, so a single-file run is allowed.
        /// </summary>
        private bool CanCompare()
        {
            return File.Exists(FilePath1) || File.Exists(FilePath2);
        }

        /// <summary>
        /// Waits for any earlier run, starts FileComparer on a worker thread, copies its rows into
        /// Results in batches, then updates statistics, logs the outcome and re-applies an active
        /// search. Every exit path hides the loading indicator and clears _currentLoadingFile.
        /// </summary>
        private async Task Compare()
        {
            // Polls every 50 ms until the earlier run's finally block clears the flag;
            // BrowseFile's cancel makes that earlier run exit at its next check.
            while (_isComparing)
            {
                await Task.Delay(50);
            }

            _isComparing = true;

            // The previous source is cancelled before being replaced, so a run still reading the
            // old token stops.
            _cancellationTokenSource?.Cancel();
            _cancellationTokenSource = new();
            var cancellationToken = _cancellationTokenSource.Token;

            try
            {
                var hasBothFiles = !string.IsNullOrEmpty(FilePath1) && File.Exists(FilePath1) &&
                                   !string.IsNullOrEmpty(FilePath2) && File.Exists(FilePath2);
                var hasFile1 = !string.IsNullOrEmpty(FilePath1) && File.Exists(FilePath1);
                var hasFile2 = !string.IsNullOrEmpty(FilePath2) && File.Exists(FilePath2);

                // The old indexes point into rows about to be replaced. These are backing fields,
                // so no change notifications are raised here.
                _matchedIndexes.Clear();
                _currentMatchIndex = -1;
                _currentSearchResult = null;
                _scrollTarget = null;

                // When no caller marked a file, File1 is chosen whenever it exists and File2
                // otherwise. This has to happen before IsLoadingVisible is set, since that setter
                // raises IsFile1Loading and IsFile2Loading, which read this field.
                if (string.IsNullOrEmpty(_currentLoadingFile))
                {
                    if (hasBothFiles)
                    {
                        _currentLoadingFile = "File1";
                    }
                    else if (hasFile1)
                    {
                        _currentLoadingFile = "File1";
                    }
                    else if (hasFile2)
                    {
                        _currentLoadingFile = "File2";
                    }
                }

                // background ma comparison run kara
                IsLoadingVisible = true;
                LoadingProgressValue = 0;

                // The token only prevents the task from starting; FileComparer.Compare is not
                // given it, so a started comparison runs to completion.
                var data = await Task.Run(() =>
                {
                    var comparer = new FileCompare.Infrastructure.FileComparer();
                    return comparer.Compare(FilePath1, FilePath2);
                }, cancellationToken);

                // A cancel that arrived while the worker ran drops its result here and leaves
                // Results untouched.
                if (cancellationToken.IsCancellationRequested)
                {
                    IsLoadingVisible = false;
                    LoadingProgressValue = 0;
                    _currentLoadingFile = string.Empty;
                    return;
                }

                // Cleared only once new data has arrived, so the previous rows stay visible during
                // the comparison.
                Results.Clear();

                var totalRows = data.Count;
                var rowsAdded = 0;
                // Rows go in 1000 at a time; empty data skips the loop, so the progress division
                // is never reached with zero rows.
                var batchSize = 1000;

                for (int i = 0; i < data.Count; i += batchSize)
                {
                    // A cancel between batches removes the rows already added instead of leaving a
                    // partial result.
                    if (cancellationToken.IsCancellationRequested)
                    {
                        Results.Clear();
                        IsLoadingVisible = false;
                        LoadingProgressValue = 0;
                        _currentLoadingFile = string.Empty;
                        return;
                    }

                    // Skip and Take re-enumerate the list from its start on each batch.
                    var batch = data.Skip(i).Take(batchSize);
                    foreach (var row in batch)
                    {
                        Results.Add(row);
                        rowsAdded++;
                    }

                    // Truncated percentage: with 2500 rows, the batches report 40, 80 and 100.
                    LoadingProgressValue = (int)((double)rowsAdded / totalRows * 100);

                    // The pause lets the UI draw each batch. If the token is cancelled during the
                    // pause it throws OperationCanceledException, which the first catch handles.
                    await Task.Delay(10, cancellationToken);
                }

                IsLoadingVisible = false;
                LoadingProgressValue = 0;
                _currentLoadingFile = string.Empty;

                // Runs after all rows are added, so the same/diff counts cover the full result.
                UpdateSummaryStats(data);

                // With both files present, each file's "loaded" line is logged if not yet logged;
                // with one file, only that file's line.
                if (hasBothFiles)
                {
                    if (hasFile1 && !_file1AlreadyLogged)
                    {
                        LogEvent($"File 1 loaded.. Size: {File1Size} | Rows: {File1Lines} | Words: {File1Words}");
                        _file1AlreadyLogged = true;
                    }
                    if (hasFile2 && !_file2AlreadyLogged)
                    {
                        LogEvent($"File 2 loaded.. Size: {File2Size} | Rows: {File2Lines} | Words: {File2Words}");
                        _file2AlreadyLogged = true;
                    }
                }
                else if (hasFile1 && !_file1AlreadyLogged)
                {
                    LogEvent($"File 1 loaded.. Size: {File1Size} | Rows: {File1Lines} | Words: {File1Words}");
                    _file1AlreadyLogged = true;
                }
                else if (hasFile2 && !_file2AlreadyLogged)
                {
                    LogEvent($"File 2 loaded.. Size: {File2Size} | Rows: {File2Lines} | Words: {File2Words}");
                    _file2AlreadyLogged = true;
                }

                // The summary line is written only when two files were compared.
                if (hasBothFiles)
                {
                    LogEvent($"Compare finished: Difference: {File1Diff} | Same: {File1Same}");
                }

                // Matches were cleared at the start, so an active search term is re-run against
                // the new rows.
                if (!string.IsNullOrWhiteSpace(SearchText))
                {
                    UpdateSearchResults();
                }
            }
            catch (OperationCanceledException)
            {
                // cancel karnyat
                Results.Clear();
                // Reached when the token was cancelled before Task.Run began or during a batch
                // pause; nothing is logged.
                IsLoadingVisible = false;
                LoadingProgressValue = 0;
                _currentLoadingFile = string.Empty;
            }
            catch (Exception ex)
            {
                // Any other failure, including one thrown by FileComparer, is logged with its
                // message and leaves Results empty.
                Results.Clear();
                IsLoadingVisible = false;
                LoadingProgressValue = 0;
                _currentLoadingFile = string.Empty;
                LogEvent($"Compare failed: {ex.Message}");
            }
            finally
            {
                // Runs on every path, including the early returns, so a waiting Compare is never
                // blocked for good.
                _isComparing = false;
            }
        }

        /// <summary>
        /// Public hooks that make the next comparison log the file's "loaded" line again.
        /// </summary>
        public void ResetFile1LogFlag() => _file1AlreadyLogged = false;
        public void ResetFile2LogFlag() => _file2AlreadyLogged = false;

        /// <summary>
        /// Newest entries go to index 0 with a 24-hour time prefix, so the last item is always the
        /// oldest and is the one removed.
        /// </summary>
        public void LogEvent(string message)
        {
            var timeStampedMessage = $"[{DateTime.Now:HH:mm:ss}] {message}";
            EventLogs.Insert(0, timeStampedMessage);

            if (EventLogs.Count > MAX_EVENT_LOGS)
            {
                EventLogs.RemoveAt(EventLogs.Count - 1); // oldest remove kara
            }
        }

        /// <summary>
        /// Sizes and line counts come from the files on disk; word and same/diff counts come from
        /// the comparison rows. A missing or empty path yields 0.
        /// </summary>
        private void UpdateSummaryStats(System.Collections.Generic.List<CompareResult> results)
        {
            // Size
            _file1Size = !string.IsNullOrEmpty(FilePath1) && File.Exists(FilePath1)
                ? new FileInfo(FilePath1).Length : 0;
            _file2Size = !string.IsNullOrEmpty(FilePath2) && File.Exists(FilePath2)
                ? new FileInfo(FilePath2).Length : 0;

            // Lines (actual lines in file — blank null guard)
            _file1Lines = !string.IsNullOrEmpty(FilePath1) && File.Exists(FilePath1)
                ? File.ReadLines(FilePath1).Count() : 0;
            // File.ReadLines streams the file again just to count its lines.
            _file2Lines = !string.IsNullOrEmpty(FilePath2) && File.Exists(FilePath2)
                ? File.ReadLines(FilePath2).Count() : 0;

            // Words
            _file1Words = results
                .Where(r => !string.IsNullOrWhiteSpace(r.Text1))
                .Sum(r => r.Text1.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length);
            // Only spaces split words and empty pieces are dropped, so "a  b" counts 2 while
            // "a\tb" counts 1.
            _file2Words = results
                .Where(r => !string.IsNullOrWhiteSpace(r.Text2))
                .Sum(r => r.Text2.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries).Length);

            // Same / Diff
            var same = results.Count(r => r.DiffType == DiffType.Same);
            var diff = results.Count(r => r.DiffType == DiffType.Diff);

            // Rows are tallied once by DiffType, and the same two counts are shown under both
            // files.
            _file1Same = same;
            _file1Diff = diff;
            _file2Same = same;
            _file2Diff = diff;

            OnPropertyChanged(nameof(File1Size));
            OnPropertyChanged(nameof(File1Words));
            OnPropertyChanged(nameof(File1Lines));
            OnPropertyChanged(nameof(File1Same));
            OnPropertyChanged(nameof(File1Diff));

            OnPropertyChanged(nameof(File2Size));
            OnPropertyChanged(nameof(File2Words));
            OnPropertyChanged(nameof(File2Lines));
            OnPropertyChanged(nameof(File2Same));
            OnPropertyChanged(nameof(File2Diff));
        }

        /// <summary>
        /// The filter is stored before Refresh, because Refresh re-runs FilterResults for every
        /// row.
        /// </summary>
        private void ApplyFilter(ResultFilter filter)
        {
            _currentFilter = filter;
            ResultsView.Refresh();
            LogEvent($"Filter applied: {filter}");
        }

        /// <summary>
        /// Items that are not CompareResult are hidden; All, or any other value, shows every row.
        /// </summary>
        private bool FilterResults(object obj)
        {
            if (obj is not CompareResult result)
                return false;

            return _currentFilter switch
            {
                ResultFilter.Diff => result.DiffType == DiffType.Diff,
                ResultFilter.Same => result.DiffType == DiffType.Same,
                _ => true
            };
        }

        /// <summary>
        /// Rebuilds the match list from scratch, scanning Text1 and Text2 of each row in Results
        /// order, selects the first match and logs the total. Blank text only clears the selection
        /// and updates the counters.
        /// </summary>
        private void UpdateSearchResults()
        {
            _matchedIndexes.Clear();
            _currentMatchIndex = -1;
            CurrentSearchResult = null;

            if (string.IsNullOrWhiteSpace(SearchText))
            {
                RaiseSearchUI();
                return;
            }

            for (int i = 0; i < Results.Count; i++)
            {
                var result = Results[i];

                CountOccurrences(result.Text1, i);
                CountOccurrences(result.Text2, i);
            }

            if (_matchedIndexes.Count > 0)
            {
                // The first match is selected automatically and also becomes ScrollTarget.
                _currentMatchIndex = 0;

                var firstMatch = Results[_matchedIndexes[_currentMatchIndex]];

                CurrentSearchResult = firstMatch;

                ScrollTarget = firstMatch;
            }

            RaiseSearchUI();

            // Logged on every non-blank update of the search text.
            LogEvent($"Search completed. Matches: {_matchedIndexes.Count}");
        }

        /// <summary>
        /// Adds rowIndex once per non-overlapping, case-insensitive ordinal match: searching "aa"
        /// in "aaa" finds only index 0 and then resumes at 2.
        /// </summary>
        private void CountOccurrences(string? text, int rowIndex)
        {
            if (string.IsNullOrEmpty(text))
                return;

            int index = 0;

            while (true)
            {
                index = text.IndexOf(SearchText, index, StringComparison.OrdinalIgnoreCase);

                if (index < 0)
                    break;

                _matchedIndexes.Add(rowIndex);

                // SearchText has at least one non-whitespace character here, so its length is at
                // least 1 and the loop always advances.
                index += SearchText.Length;
            }
        }

        /// <summary>
        /// Moves to the next match. From the last match it asks the user: Yes wraps to the first
        /// match, No clears the search.
        /// </summary>
        private void SearchNext()
        {
            if (_matchedIndexes.Count == 0)
                return;

            if (_currentMatchIndex == _matchedIndexes.Count - 1)
            {
                var result = MessageBox.Show(
                    "Search is completed. Do you want to search again?",
                    "Search",
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question);

                if (result == MessageBoxResult.Yes)
                {
                    _currentMatchIndex = 0;

                    var firstMatch = Results[_matchedIndexes[_currentMatchIndex]];

                    CurrentSearchResult = firstMatch;
                    ScrollTarget = firstMatch;

                    RaiseSearchUI();
                }
                else
                {
                    // Going through the setter empties the match list and resets the counters.
                    SearchText = string.Empty;
                }

                return;
            }

            _currentMatchIndex++;

            var match = Results[_matchedIndexes[_currentMatchIndex]];

            CurrentSearchResult = match;
            ScrollTarget = match;

            RaiseSearchUI();
        }

        /// <summary>
        /// Moves back one match, wrapping silently from the first to the last.
        /// </summary>
        private void SearchPrevious()
        {
            if (_matchedIndexes.Count == 0)
                return;

            _currentMatchIndex--;

            if (_currentMatchIndex < 0)
            {
                _currentMatchIndex = _matchedIndexes.Count - 1;
            }

            var match = Results[_matchedIndexes[_currentMatchIndex]];

            CurrentSearchResult = match;
            ScrollTarget = match;

            RaiseSearchUI();
        }

        /// <summary>
        /// Refreshes the three derived search properties, which have no setters of their own.
        /// </summary>
        private void RaiseSearchUI()
        {
            OnPropertyChanged(nameof(SearchCount));
            OnPropertyChanged(nameof(CurrentSearchLine));
            OnPropertyChanged(nameof(SearchProgress));
        }

        /// <summary>
        /// Cancels any run and returns the window to its empty state: statistics, paths, results,
        /// search, filter, log and loading indicator.
        /// </summary>
        private void Cancel()
        {
            // Pending cancel kara
            _cancellationTokenSource?.Cancel();

            // Stats clear kara
            _file1Size = _file2Size = 0;
            _file1Words = _file2Words = 0;
            _file1Lines = _file2Lines = 0;
            _file1Same = _file2Same = 0;
            _file1Diff = _file2Diff = 0;
            _file1AlreadyLogged = false;
            _file2AlreadyLogged = false;

            OnPropertyChanged(nameof(File1Size));
            OnPropertyChanged(nameof(File1Words));
            OnPropertyChanged(nameof(File1Lines));
            OnPropertyChanged(nameof(File1Same));
            OnPropertyChanged(nameof(File1Diff));

            OnPropertyChanged(nameof(File2Size));
            OnPropertyChanged(nameof(File2Words));
            OnPropertyChanged(nameof(File2Lines));
            OnPropertyChanged(nameof(File2Same));
            OnPropertyChanged(nameof(File2Diff));

            // Blocks the path setters from starting a comparison while the reset runs; the finally
            // restores the flag even if a step throws.
            _suppressAutoCompare = true;

            try
            {
                Results.Clear();

                // Backing fields are written directly and then announced, so the setter logic does
                // not run for the empty paths.
                _filePath1 = string.Empty;
                _filePath2 = string.Empty;

                OnPropertyChanged(nameof(FilePath1));
                OnPropertyChanged(nameof(FilePath2));

                // These setters also refresh the button enabled flags.
                HasFile1 = false;
                HasFile2 = false;

                // The SearchText setter already clears the matches; the lines after it reset the
                // same state explicitly.
                SearchText = string.Empty;
                _matchedIndexes.Clear();
                _currentMatchIndex = -1;
                CurrentSearchResult = null;
                ScrollTarget = null;

                _currentFilter = ResultFilter.All;
                ResultsView.Refresh();

                RaiseSearchUI();

                // Clears the whole log, so Cancel leaves no entry behind.
                EventLogs.Clear();

                IsLoadingVisible = false;
                LoadingProgressValue = 0;
                _currentLoadingFile = string.Empty;
            }
            finally
            {
                _suppressAutoCompare = false;
            }
        }

        /// <summary>
        /// Binary units with up to two decimals: 512 gives "512 B", 1536 gives "1.5 KB", 1048576
        /// gives "1 MB".
        /// </summary>
        private static string FormatSize(long bytes)
        {
            if (bytes < 1024)
                return $"{bytes} B";

            if (bytes < 1024 * 1024)
                return $"{bytes / 1024.0:0.##} KB";

            return $"{bytes / (1024.0 * 1024.0):0.##} MB";
        }

        /// <summary>
        /// Percentage from 0 to 100 set by Compare, and reset to 0 whenever loading ends.
        /// </summary>
        public int LoadingProgressValue
        {
            get => _loadingProgressValue;
            set
            {
                _loadingProgressValue = value;
                OnPropertyChanged(nameof(LoadingProgressValue));
            }
        }

        private bool _isLoadingVisible;
        /// <summary>
        /// Also raises both per-file loading flags, because they derive from this value.
        /// </summary>
        public bool IsLoadingVisible
        {
            get => _isLoadingVisible;
            set
            {
                _isLoadingVisible = value;
                OnPropertyChanged(nameof(IsLoadingVisible));
                OnPropertyChanged(nameof(IsFile1Loading));
                OnPropertyChanged(nameof(IsFile2Loading));
            }
        }

        /// <summary>
        /// Both flags are false whenever loading is hidden, whatever _currentLoadingFile holds.
        /// </summary>
        public bool IsFile1Loading => IsLoadingVisible && _currentLoadingFile == "File1";
        public bool IsFile2Loading => IsLoadingVisible && _currentLoadingFile == "File2";

        /// <summary>
        /// Raises no notification; the new value shows the next time IsLoadingVisible changes.
        /// </summary>
        public void SetCurrentLoadingFile(string fileName)
        {
            _currentLoadingFile = fileName;
        }

        /// <summary>
        /// Resets the filter to All and clears the search selection. Reading ResultsView creates
        /// the view if it does not exist yet.
        /// </summary>
        private void ResetUiState()
        {
            _currentFilter = ResultFilter.All;

            ResultsView?.Refresh();

            SearchText = string.Empty;

            _matchedIndexes.Clear();
            _currentMatchIndex = -1;

            CurrentSearchResult = null;
            ScrollTarget = null;

            RaiseSearchUI();
        }

        /// <summary>
        /// Writes every row of Results to a user-chosen file, then logs and shows the row and
        /// same/diff counts. Dialog dismissal writes nothing, and any failure is logged and shown.
        /// </summary>
        private void ExportToCsv()
        {
            var dialog = new SaveFileDialog
            {
                Title = "Export Comparison Results",
                Filter = "CSV Files (*.csv)|*.csv",
                DefaultExt = "csv",
                FileName = $"FileCompare_Export_{DateTime.Now:yyyyMMdd_HHmmss}"
            };

            if (dialog.ShowDialog() != true) return;

            try
            {
                // Passing false overwrites an existing file rather than appending to it.
                using var writer = new StreamWriter(dialog.FileName, false, System.Text.Encoding.UTF8);

                // Header row
                writer.WriteLine("Line,File 1,File 2,Result");

                // Data rows
                foreach (var row in Results)
                {
                    // Uses the same line-number choice as CurrentSearchLine: the first file's
                    // number when positive, else the second's.
                    var lineNumber = row.LineNumber1 > 0 ? row.LineNumber1.ToString() : row.LineNumber2.ToString();
                    var text1 = EscapeCsv(row.Text1 ?? string.Empty);
                    var text2 = EscapeCsv(row.Text2 ?? string.Empty);
                    var status = row.DiffType.ToString();

                    writer.WriteLine($"{lineNumber},{text1},{text2},{status}");
                }

                // Counted from Results at export time, which can differ from the stored statistics
                // if rows changed.
                var sameCount = Results.Count(r => r.DiffType == DiffType.Same);
                var diffCount = Results.Count(r => r.DiffType == DiffType.Diff);

                LogEvent($"Exported {Results.Count} rows to CSV → Same: {sameCount} | Diff: {diffCount}");

                MessageBox.Show(
                    $"Export successful!\n\n" +
                    $"{Results.Count} rows exported.\n" +
                    $"Same: {sameCount}  |  Diff: {diffCount}\n\n" +
                    $"Saved to:\n{dialog.FileName}",
                    "Export Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                // The failure is both logged and shown in a message box.
                LogEvent($"Export failed: {ex.Message}");
                MessageBox.Show($"Export failed:\n{ex.Message}", "Export Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Quotes a field only when it holds a comma, quote or line break, doubling inner quotes:
        /// a,"b becomes "a,""b".
        /// </summary>
        private static string EscapeCsv(string value)
        {
            if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
                return $"\"{value.Replace("\"", "\"\"")}\"";
            return value;
        }

        /// <summary>
        /// All is the first member and the starting value of _currentFilter.
        /// </summary>
        public enum ResultFilter
        {
            All,
            Diff,
            Same
        }
    }
}
