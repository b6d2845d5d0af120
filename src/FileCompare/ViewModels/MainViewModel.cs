/*
 * Drives a WPF window that compares two text files. Picking a path loads that file's size, line
 * and word counts on a background task. The Compare command then runs FileComparer off the UI
 * thread and shows the resulting rows through a filterable collection view. A shared cancellation
 * source, an IsBusy flag and a one-slot semaphore coordinate loads, compares and cancellation, and
 * each change to IsBusy or a file flag re-raises the enabled-state properties that the commands
 * check. Search scans the rows for a case-insensitive substring and steps through the hits, while
 * the event log, CSV export and a New command that resets the session round it out.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using System.Windows.Data;
using FileCompare.Infrastructure;
using FileCompare.Models;
using FileCompare.Services;
using Microsoft.Win32;

namespace FileCompare.ViewModels;

public class MainViewModel : ViewModelBase
{
    /// <summary>
    /// The event log keeps at most this many lines; LogEvent drops the oldest once the count goes
    /// past it.
    /// </summary>
    private const int MAX_EVENT_LOGS = 500;
    private const int COLLECTION_BATCH_SIZE = 2000;

    private string _filePath1 = string.Empty;
    private string _filePath2 = string.Empty;

    /// <summary>
    /// Size, words and lines come from ReadFileStats after a load, or from UpdateSummaryStats when
    /// a file is compared without a finished load; same and diff counts are set identically for
    /// both files after each compare.
    /// </summary>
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

    private string _searchText = string.Empty;

    /// <summary>
    /// Position within _matchedIndexes of the hit being shown; -1 means no current hit, which
    /// SearchProgress renders as 0/0.
    /// </summary>
    private int _currentMatchIndex = -1;

    /// <summary>
    /// Row indexes into Results, one entry per occurrence, so a row containing the search text
    /// twice appears twice here and SearchNext stops on it twice.
    /// </summary>
    private readonly List<int> _matchedIndexes = new();
    /// <summary>
    /// Single-slot gate so loads started by the path setters run one after another instead of
    /// overlapping.
    /// </summary>
    private readonly SemaphoreSlim _loadLock = new(1, 1);

    /// <summary>
    /// Set once a file's 'loaded' line has been written, so Compare does not log the same stats
    /// again; cleared when a new file is picked or the session is reset.
    /// </summary>
    private bool _file1AlreadyLogged;

    private bool _file2AlreadyLogged;

    private bool _hasFile1;
    private bool _hasFile2;

/// <summary>
/// Shared by loads and compares; Cancel and NewSession cancel whichever operation currently holds
/// its token.
/// </summary>
private CancellationTokenSource? _cancellationTokenSource;

/// <summary>
/// Guards Compare against running twice at once; a second call waits until this clears.
/// </summary>
private bool _isComparing;

/// <summary>
/// While true, assigning a path does not start a background load; NewSession holds it during its
/// reset.
/// </summary>
private bool _suppressAutoCompare;

    private const string STATUS_LOADING = "Loading... please wait";
    private const string STATUS_COMPARING = "Comparing..... please wait";

    /// <summary>
    /// Setting either flag re-raises the enabled-state properties, since most of them depend on
    /// which files are present.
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

    private string _file1Status = string.Empty;
    private string _file2Status = string.Empty;

    private string _statusMessage = string.Empty;

    private ObservableCollection<CompareResult> _results = new();

    private bool _file1Loaded;
    private bool _file2Loaded;
    /// <summary>
    /// The loaded flags turn true only after a load finishes without cancellation;
    /// _hasComparedCurrentFiles is cleared whenever a path changes, so the idle status stops
    /// reporting the previous result.
    /// </summary>
    private bool _hasComparedCurrentFiles;

    /// <summary>
    /// These are computed on read and stay current only because UpdateButtonStates raises change
    /// notices for them whenever IsBusy or a file flag changes.
    /// </summary>
    public bool IsCompareEnabled => !IsBusy && CanCompare();
    public bool IsCancelEnabled => IsBusy;
    public bool IsNewEnabled => !IsBusy && (HasFile1 || HasFile2 || Results.Count > 0);
    public bool IsShowAllEnabled => !IsBusy && HasFile1 && HasFile2;
    public bool IsShowSameEnabled => !IsBusy && HasFile1 && HasFile2;
    public bool IsShowDiffEnabled => !IsBusy && HasFile1 && HasFile2;
    public bool IsNotBusy => !IsBusy;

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

    public string File1Status
    {
        get => _file1Status;
        private set
        {
            _file1Status = value;
            OnPropertyChanged(nameof(File1Status));
        }
    }

    public string File2Status
    {
        get => _file2Status;
        private set
        {
            _file2Status = value;
            OnPropertyChanged(nameof(File2Status));
        }
    }

    public string StatusMessage
    {
        get => _statusMessage;
        private set
        {
            _statusMessage = value;
            OnPropertyChanged(nameof(StatusMessage));
        }
    }

    private bool _isBusy;
    /// <summary>
    /// Each change re-raises the enabled states, so buttons gray out during a load or compare and
    /// come back afterwards.
    /// </summary>
    public bool IsBusy
    {
        get => _isBusy;
        private set
        {
            _isBusy = value;
            OnPropertyChanged(nameof(IsBusy));

            UpdateButtonStates();
        }
    }

    /// <summary>
    /// Diff and Same are matched against the row's DiffType in FilterResults; All keeps every row.
    /// </summary>
    public enum ResultFilter
    {
        All,
        Diff,
        Same
    }

    private ResultFilter _currentFilter = ResultFilter.All;

    public ResultFilter CurrentFilter => _currentFilter;

    private ICollectionView? _resultsView;
    private CompareResult? _currentSearchResult;
    private CompareResult? _scrollTarget;

	/// <summary>
	/// Assigning a path marks the file present only if it exists on disk and resets the load and
	/// compare flags. Unless suppressed, it then starts a load without awaiting it, and errors from
	/// that load are handled inside LoadFile.
	/// </summary>
	public string FilePath1
	{
		get => _filePath1;
		set
		{
			_filePath1 = value;
			OnPropertyChanged(nameof(FilePath1));

			HasFile1 =
				!string.IsNullOrEmpty(value) &&
				File.Exists(value);
			_file1Loaded = false;
			_hasComparedCurrentFiles = false;
			File1Status = string.Empty;
			if (!_suppressAutoCompare && HasFile1)
			{
				// The discard starts the load fire-and-forget; the semaphore in LoadSelectedFile
				// queues it behind any load already running.
				_ = LoadSelectedFile(true);
			}
		}
	}

	public string FilePath2
	{
		get => _filePath2;
		set
		{
			_filePath2 = value;
			OnPropertyChanged(nameof(FilePath2));

			HasFile2 =
				!string.IsNullOrEmpty(value) &&
				File.Exists(value);
			_file2Loaded = false;
			_hasComparedCurrentFiles = false;
			File2Status = string.Empty;
			if (!_suppressAutoCompare && HasFile2)
			{
				_ = LoadSelectedFile(false);
			}
		}
	}

    /// <summary>
    /// Raises change notices for every computed enabled state and asks WPF's CommandManager to
    /// re-query CanExecute, so bound buttons and commands refresh together.
    /// </summary>
    private void UpdateButtonStates()
    {
        OnPropertyChanged(nameof(IsCompareEnabled));

        CommandManager.InvalidateRequerySuggested();

        OnPropertyChanged(nameof(IsCancelEnabled));
        OnPropertyChanged(nameof(IsNewEnabled));
        OnPropertyChanged(nameof(IsShowAllEnabled));
        OnPropertyChanged(nameof(IsShowSameEnabled));
        OnPropertyChanged(nameof(IsShowDiffEnabled));
        OnPropertyChanged(nameof(IsNotBusy));
    }

    private void RaiseFilterUI()
    {
        OnPropertyChanged(nameof(CurrentFilter));
    }

    public ObservableCollection<CompareResult> Results
    {
        get => _results;
        private set
        {
            // Replacing the collection drops the cached view, so the next ResultsView read builds
            // a view over the new rows with the filter attached again.
            _results = value;
            _resultsView = null;
            OnPropertyChanged(nameof(Results));
            OnPropertyChanged(nameof(ResultsView));
        }
    }

    public ICollectionView ResultsView
    {
        get
        {
            // The default view is created lazily and gets the filter predicate once per
            // collection; the chosen filter survives a replacement because it lives in
            // _currentFilter.
            if (_resultsView == null)
            {
                _resultsView = CollectionViewSource.GetDefaultView(Results);
                _resultsView.Filter = FilterResults;
            }

            return _resultsView;
        }
    }

    public string SearchText
    {
        get => _searchText;
        set
        {
            _searchText = value;
            OnPropertyChanged(nameof(SearchText));

            // Each edit reruns the full search, which rescans all rows and logs a line unless the
            // text is blank.
            UpdateSearchResults();
        }
    }

    public int SearchCount => _matchedIndexes.Count;

    public int CurrentSearchLine
    {
        get
        {
            if (_currentSearchResult == null)
                return 0;

            // A row present only in file 2 has no positive LineNumber1, so its file-2 line number
            // is shown instead.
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
    /// Set to the selected hit so the view can scroll to it; assigning the same row again still
    /// raises a change notice.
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

    public string SearchProgress
    {
        get
        {
            // Example: with 4 hits and the third one selected, _currentMatchIndex is 2 and this
            // returns 3/4.
            if (_matchedIndexes.Count == 0 || _currentMatchIndex < 0)
                return "0/0";

            return $"{_currentMatchIndex + 1}/{_matchedIndexes.Count}";
        }
    }

    public ICommand BrowseFile1Command { get; }
    public ICommand BrowseFile2Command { get; }
    public ICommand CompareCommand { get; }
    public ICommand CancelCommand { get; }
    public ICommand NewCommand { get; }
    public ICommand ShowAllCommand { get; }
    public ICommand ShowDiffCommand { get; }
    public ICommand ShowSameCommand { get; }
    public ICommand SearchNextCommand { get; }
    public ICommand SearchPreviousCommand { get; }
    public ICommand HelpCommand { get; }
    public ICommand ToggleThemeCommand { get; }
    public ICommand FocusSearchCommand { get; }

    public ObservableCollection<string> EventLogs { get; } = new();

    public MainViewModel()
    {
        // Most commands are disabled while busy; SearchNext and SearchPrevious also need more than
        // one hit, and Export needs at least one row.
        BrowseFile1Command = new RelayCommand(
    _ => BrowseFile(isFile1: true),
    _ => IsNotBusy);

        BrowseFile2Command = new RelayCommand(
            _ => BrowseFile(isFile1: false),
            _ => IsNotBusy);

        CompareCommand = new RelayCommand(
            async _ => await Compare(),
            _ => CanExecuteCompare());

        CancelCommand = new RelayCommand(
            _ => Cancel(),
            _ => IsCancelEnabled);

        NewCommand = new RelayCommand(
            _ => NewSession(),
            _ => IsNewEnabled);

        SearchNextCommand = new RelayCommand(
            _ => SearchNext(),
            _ => IsNotBusy && SearchCount > 1);

        SearchPreviousCommand = new RelayCommand(
            _ => SearchPrevious(),
            _ => IsNotBusy && SearchCount > 1);

        ShowAllCommand = new RelayCommand(
            _ => ApplyFilter(ResultFilter.All),
            _ => IsShowAllEnabled);

        ShowDiffCommand = new RelayCommand(
            _ => ApplyFilter(ResultFilter.Diff),
            _ => IsShowDiffEnabled);

        ShowSameCommand = new RelayCommand(
            _ => ApplyFilter(ResultFilter.Same),
            _ => IsShowSameEnabled);

        HelpCommand = new RelayCommand(
            _ => ShowHelp(),
            _ => IsNotBusy);

        ToggleThemeCommand = new RelayCommand(
            _ => ToggleTheme(),
            _ => IsNotBusy);

        FocusSearchCommand = new RelayCommand(
            _ => FocusSearchBox());

        ExportCommand = new RelayCommand(
            _ => ExportToCsv(),
            _ => IsNotBusy && Results.Count > 0);

        // Nothing is busy or loaded yet, so this yields the select-two-files prompt.
        UpdateIdleStatus();
    }

    /// <summary>
    /// Chooses the status line from the first case that matches: nothing while busy, then no files,
    /// then any file not fully loaded, then a finished compare with rows, and otherwise ready to
    /// compare. For example, one file loaded and the other absent gives the 'select the second
    /// file' message.
    /// </summary>
    private void UpdateIdleStatus()
    {
        if (IsBusy)
            return;

        if (!HasFile1 && !HasFile2)
        {
            StatusMessage = "Ready : select two files";
            return;
        }

        if (!_file1Loaded || !_file2Loaded)
        {
            StatusMessage = "Ready : select the second file";
            return;
        }

        if (_hasComparedCurrentFiles && Results.Count > 0)
        {
            StatusMessage =
                $"Compare finished : Difference: {File1Diff} | Same: {File1Same}";
            return;
        }

        StatusMessage = "Ready : click Compare";
    }
    /// <summary>
    /// Raised with empty arguments by FocusSearchCommand for a subscriber to act on.
    /// </summary>
    public event EventHandler? FocusSearchBoxRequested;
    private void FocusSearchBox()
    {
        FocusSearchBoxRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Labels the theme the button switches to: any current theme other than Dark offers Dark,
    /// otherwise Light.
    /// </summary>
    public string ThemeLabel =>
        ThemeManager.Current != AppTheme.Dark
            ? "🌙 Dark"
            : "☀ Light";

    private void ToggleTheme()
    {
        ThemeManager.Toggle();
        OnPropertyChanged(nameof(ThemeLabel));
        // The view is refreshed after the switch only when there are rows to show.
        if (Results.Count > 0)
            ResultsView.Refresh();
    }

    private void ShowHelp()
    {
        // Owned by the main window and shown modally, so the call blocks until the help window
        // closes.
        var win = new Views.HelpWindow
        {
            Owner = Application.Current.MainWindow
        };
        win.ShowDialog();
    }

    #region Commands

    /// <summary>
    /// On a confirmed pick, clears the logged flag, logs the pick and marks which file's indicator
    /// should show, then assigns the path, whose setter starts the load. Cancelling the dialog
    /// changes nothing.
    /// </summary>
    private void BrowseFile(bool isFile1)
    {
        var dlg = new OpenFileDialog();

        if (dlg.ShowDialog() == true)
        {
            var selectedPath = dlg.FileName;

            if (isFile1)
            {
                _file1AlreadyLogged = false;
                LogEvent($"File 1 loading.. \"{selectedPath}\"");
                _currentLoadingFile = "File1";
                FilePath1 = selectedPath;
            }
            else
            {
                _file2AlreadyLogged = false;
                LogEvent($"File 2 loading.. \"{selectedPath}\"");
                _currentLoadingFile = "File2";
                FilePath2 = selectedPath;
            }
        }
    }

    /// <summary>
    /// Both files must have finished loading and must still exist on disk; a file deleted after
    /// loading disables Compare at the next query.
    /// </summary>
    private bool CanCompare()
    {
    return _file1Loaded &&
           _file2Loaded &&
           File.Exists(FilePath1) &&
           File.Exists(FilePath2);
    }

    /// <summary>
    /// Reuses the live token, so a load and a compare share one source. Only after a cancel is the
    /// old source disposed and a fresh one made, so the next operation is not born cancelled.
    /// </summary>
    private CancellationToken EnsureToken()
    {
        if (_cancellationTokenSource == null ||
            _cancellationTokenSource.IsCancellationRequested)
        {
            _cancellationTokenSource?.Dispose();
            _cancellationTokenSource = new CancellationTokenSource();
        }

        return _cancellationTokenSource.Token;
    }

    private bool CanExecuteCompare()
    {
        return !IsBusy && CanCompare();
    }

    /// <summary>
    /// A second pick waits on the semaphore, and the finally releases it even when LoadFile throws.
    /// </summary>
    private async Task LoadSelectedFile(bool isFile1)
    {
        await _loadLock.WaitAsync();
        try
        {
            await LoadFile(isFile1);
        }
        finally
        {
            _loadLock.Release();
        }
    }

    /// <summary>
    /// Reads the file's stats on a worker thread while the overlay shows progress, then stores the
    /// numbers, raises their properties and logs them. A cancel leaves the file unloaded, and any
    /// other error is logged. In every case the finally hides the overlay, clears busy and
    /// recomputes the status.
    /// </summary>
    private async Task LoadFile(bool isFile1)
    {
        var path = isFile1 ? FilePath1 : FilePath2;

        // A path that vanished since selection makes the load a no-op before any busy state is
        // set.
        if (string.IsNullOrEmpty(path) || !File.Exists(path))
            return;

        var label = isFile1 ? 1 : 2;
        SetCurrentLoadingFile(isFile1 ? "File1" : "File2");

        IsBusy = true;
        StatusMessage = STATUS_LOADING;
        IsLoadingVisible = true;
        LoadingProgressValue = 0;

        if (isFile1)
            File1Status = STATUS_LOADING;
        else
            File2Status = STATUS_LOADING;

        CancellationToken cancellationToken = EnsureToken();

        try
        {
            // Progress<int> captures the UI synchronization context when created, so reports from
            // the worker update LoadingProgressValue on the UI thread.
            var progress = new Progress<int>(p =>
            {
                LoadingProgressValue = p;
            });

            var result = await Task.Run(() =>
                ReadFileStats(path, progress, cancellationToken));

            // Returning here still runs the finally, so the overlay and busy flag are reset while
            // the loaded flag stays false.
            if (result.cancelled)
                return;

            if (isFile1)
            {
                _file1Size = result.size;
                _file1Lines = result.lines;
                _file1Words = result.words;
                // Marking the file as logged here keeps Compare from writing the same 'loaded'
                // line again.
                _file1AlreadyLogged = true;

                OnPropertyChanged(nameof(File1Size));
                OnPropertyChanged(nameof(File1Lines));
                OnPropertyChanged(nameof(File1Words));
                _file1Loaded = true;
                LogEvent(
                    $"File 1 loaded.. Size: {File1Size} | Rows: {File1Lines} | Words: {File1Words}");
            }
            else
            {
                _file2Size = result.size;
                _file2Lines = result.lines;
                _file2Words = result.words;
                _file2AlreadyLogged = true;

                OnPropertyChanged(nameof(File2Size));
                OnPropertyChanged(nameof(File2Lines));
                OnPropertyChanged(nameof(File2Words));
                _file2Loaded = true;
                LogEvent(
                    $"File 2 loaded.. Size: {File2Size} | Rows: {File2Lines} | Words: {File2Words}");
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            LogEvent($"File {label} load failed: {ex.Message}");
        }
        finally
        {
            IsLoadingVisible = false;
            LoadingProgressValue = 0;
            SetCurrentLoadingFile(string.Empty);

            if (isFile1)
                File1Status = string.Empty;
            else
                File2Status = string.Empty;

            IsBusy = false;
            UpdateIdleStatus();
        }
    }

    /// <summary>
    /// Reads line by line, counting lines and space-separated words, checking the token before each
    /// line and reporting whole percentages only when they change. Example: 'a  b c' counts 3 words
    /// because the empty entry from the double space is dropped; tabs are not separators.
    /// </summary>
    private static (long size, int lines, int words, bool cancelled) ReadFileStats(
        string path,
        IProgress<int> progress,
        CancellationToken cancellationToken)
    {
        long size = new FileInfo(path).Length;
        int lines = 0;
        int words = 0;
        int lastReported = -1;

        // FileShare.ReadWrite lets the file be opened while another process still holds it open
        // for writing.
        using var fileStream = new FileStream(
            path,
            FileMode.Open,
            FileAccess.Read,
            FileShare.ReadWrite);

        using var reader = new StreamReader(fileStream);

        string? line;
        while ((line = reader.ReadLine()) != null)
        {
            if (cancellationToken.IsCancellationRequested)
                return (size, lines, words, cancelled: true);

            lines++;
            words += line.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length;

            // A size of zero would divide by zero, so an empty file skips progress until the final
            // 100 report.
            if (size > 0)
            {
                // Position counts bytes the StreamReader has already pulled into its buffer, so
                // the percentage can run ahead of the lines counted; 512 of 2048 bytes gives 25.
                int currentProgress =
                    (int)((fileStream.Position * 100) / size);

                if (currentProgress != lastReported)
                {
                    lastReported = currentProgress;
                    progress.Report(currentProgress);
                }
            }
        }

        // A final 100 covers empty files and any rounding that stopped short of it.
        progress.Report(100);

        return (size, lines, words, cancelled: false);
    }

    #endregion

    #region Compare

    /// <summary>
    /// Runs FileComparer on a worker thread, replaces Results with its rows, fills the summary
    /// stats, logs per-file stats not yet logged plus the finish line, and reruns any active search
    /// over the new rows. Cancellation and failures clear the rows, and the finally always ends
    /// busy state and refreshes the status.
    /// </summary>
    private async Task Compare()
    {
        // Polls every 50 ms until a running compare finishes, so two compares never overlap.
        while (_isComparing)
        {
            await Task.Delay(50);
        }

        _isComparing = true;

        IsBusy = true;
        StatusMessage = STATUS_COMPARING;

        File1Status = STATUS_COMPARING;
        File2Status = STATUS_COMPARING;

        LogEvent("Compare started..");

var cancellationToken = EnsureToken();

        try
        {
            bool hasBothFiles =
                !string.IsNullOrEmpty(FilePath1) &&
                File.Exists(FilePath1) &&
                !string.IsNullOrEmpty(FilePath2) &&
                File.Exists(FilePath2);

            bool hasFile1 =
                !string.IsNullOrEmpty(FilePath1) &&
                File.Exists(FilePath1);

            bool hasFile2 =
                !string.IsNullOrEmpty(FilePath2) &&
                File.Exists(FilePath2);
            
            // Old hits point into the previous Results and would index the wrong rows, so they are
            // cleared before the new rows arrive.
            _matchedIndexes.Clear();
            _currentMatchIndex = -1;
            _currentSearchResult = null;
            _scrollTarget = null;

            // With no indicator assigned, the progress bar is attached to file 1 when it exists,
            // else to file 2.
            if (string.IsNullOrEmpty(_currentLoadingFile))
            {
                if (hasBothFiles)
                    _currentLoadingFile = "File1";
                else if (hasFile1)
                    _currentLoadingFile = "File1";
                else if (hasFile2)
                    _currentLoadingFile = "File2";
            }

            IsLoadingVisible = true;
            LoadingProgressValue = 0;

                // FilePath1 and FilePath2 are read inside the lambda on the worker thread, so the
                // values they hold at that moment are used.
                var compareResults = await Task.Run(() =>
                {
                    var comparer = new FileComparer();
                    return comparer.Compare(FilePath1, FilePath2, cancellationToken);
                });

                // If Cancel() fired while the task was running, discard the result
                if (compareResults == null || cancellationToken.IsCancellationRequested)
                {
                    Results.Clear();
                    IsLoadingVisible = false;
                    LoadingProgressValue = 0;
                    _currentLoadingFile = string.Empty;
                    return;
                }

            // The new collection also resets the cached filtered view; the current filter stays in
            // effect.
            Results = new ObservableCollection<CompareResult>(compareResults);

            // The bar shows 100, then is hidden and zeroed for the next operation.
            LoadingProgressValue = 100;
            IsLoadingVisible = false;
            LoadingProgressValue = 0;
            _currentLoadingFile = string.Empty;

            // Runs before the log lines below, since they print stats this call may compute.
            UpdateSummaryStats(compareResults);

            // Writes a 'loaded' line for any existing file whose stats LoadFile did not log, such
            // as a file compared before its load finished.
            if (hasBothFiles)
            {
                if (hasFile1 && !_file1AlreadyLogged)
                {
                    LogEvent(
                        $"File 1 loaded.. Size: {File1Size} | Rows: {File1Lines} | Words: {File1Words}");
                    _file1AlreadyLogged = true;
                }

                if (hasFile2 && !_file2AlreadyLogged)
                {
                    LogEvent(
                        $"File 2 loaded.. Size: {File2Size} | Rows: {File2Lines} | Words: {File2Words}");
                    _file2AlreadyLogged = true;
                }
            }
            else
            {
                if (hasFile1 && !_file1AlreadyLogged)
                {
                    LogEvent(
                        $"File 1 loaded.. Size: {File1Size} | Rows: {File1Lines} | Words: {File1Words}");
                    _file1AlreadyLogged = true;
                }

                if (hasFile2 && !_file2AlreadyLogged)
                {
                    LogEvent(
                        $"File 2 loaded.. Size: {File2Size} | Rows: {File2Lines} | Words: {File2Words}");
                    _file2AlreadyLogged = true;
                }
            }

            // Log Compare finished
            if (hasBothFiles)
            {
                // Only a compare with both files present marks the pair as compared, which lets
                // the idle status show the difference and same counts.
                _hasComparedCurrentFiles = true;
                LogEvent(
                    $"Compare finished: Difference: {File1Diff} | Same: {File1Same}");
            }

            // An active search is rerun so its hits index the new rows.
            if (!string.IsNullOrWhiteSpace(SearchText))
            {
                UpdateSearchResults();
            }
        }
        catch (OperationCanceledException)
        {
            // User cancelled – reset all state cleanly
            Results.Clear();
            // Clearing the rows on cancel leaves no partial output; the return still runs the
            // finally.
            IsLoadingVisible = false;
            LoadingProgressValue = 0;
            _currentLoadingFile = string.Empty;
            return;
        }
        catch (Exception ex)
        {
            // A failure also clears the rows and logs the exception message instead of propagating
            // it.
            Results.Clear();
            IsLoadingVisible = false;
            LoadingProgressValue = 0;
            _currentLoadingFile = string.Empty;
            LogEvent($"Compare failed: {ex.Message}");
        }
        finally
        {
            // Releasing the compare guard lets a waiting Compare proceed once this one ends.
            _isComparing = false;

            File1Status = string.Empty;
            File2Status = string.Empty;
            IsBusy = false;
            UpdateIdleStatus();
        }
    }

    #endregion

    /// <summary>
    /// Clearing a flag makes the next load or compare write that file's 'loaded' line again.
    /// </summary>
    public void ResetFile1LogFlag()
    {
        _file1AlreadyLogged = false;
    }

    public void ResetFile2LogFlag()
    {
        _file2AlreadyLogged = false;
    }

    #region Helpers

    /// <summary>
    /// Prefixes a local time stamp and inserts at the top, so the newest line comes first; once the
    /// list exceeds 500 lines, the last and oldest one is removed.
    /// </summary>
    public void LogEvent(string message)
    {
        var line = $"[{DateTime.Now:HH:mm:ss}] {message}";

        EventLogs.Insert(0, line);

        if (EventLogs.Count > MAX_EVENT_LOGS)
        {
            EventLogs.RemoveAt(EventLogs.Count - 1);
        }
    }

    /// <summary>
    /// For a file whose load did not finish, size comes from disk, and lines and words are derived
    /// from the rows, with each row that has non-null text on that side counting as a line. Same
    /// and diff counts come from all rows and are stored for both files alike, then all ten
    /// properties are raised.
    /// </summary>
    private void UpdateSummaryStats(List<CompareResult> results)
    {
        // File 1 requires Compare
        if (!_file1Loaded)
        {
            _file1Size = !string.IsNullOrEmpty(FilePath1) && File.Exists(FilePath1)
                ? new FileInfo(FilePath1).Length
                : 0;

            // Example: Text1 values 'a', null and 'b c' give 2 lines and 3 words for file 1.
            _file1Lines = results.Count(r => r.Text1 != null);

            _file1Words = results
                .Where(r => !string.IsNullOrWhiteSpace(r.Text1))
                .Sum(r => r.Text1.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
        }

        // File 2 requires Compare
        if (!_file2Loaded)
        {
            _file2Size = !string.IsNullOrEmpty(FilePath2) && File.Exists(FilePath2)
                ? new FileInfo(FilePath2).Length
                : 0;

            _file2Lines = results.Count(r => r.Text2 != null);

            _file2Words = results
                .Where(r => !string.IsNullOrWhiteSpace(r.Text2))
                .Sum(r => r.Text2.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
        }

        // Same and Diff are shared globally
        int same = results.Count(r => r.DiffType == DiffType.Same);
        // Only rows whose DiffType is exactly Same or Diff add to these two counts.
        int diff = results.Count(r => r.DiffType == DiffType.Diff);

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
    /// Stores the choice before refreshing, since FilterResults reads _currentFilter for each row
    /// during Refresh.
    /// </summary>
    private void ApplyFilter(ResultFilter filter)
    {
        _currentFilter = filter;

        ResultsView.Refresh();

        RaiseFilterUI();

        LogEvent($"Filter applied: {filter}");
    }

    /// <summary>
    /// Items that are not CompareResult are hidden; the All case keeps every row.
    /// </summary>
    private bool FilterResults(object obj)
    {
        if (obj is not CompareResult r)
            return false;

        return _currentFilter switch
        {
            ResultFilter.Diff => r.DiffType == DiffType.Diff,
            ResultFilter.Same => r.DiffType == DiffType.Same,
            _ => true
        };
    }

    #endregion

    #region Search

    /// <summary>
    /// Resets the hits, then records each case-insensitive occurrence row by row and selects and
    /// scrolls to the first. Blank or whitespace text ends with no hits and no log line.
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

        // Search row by row
        for (int i = 0; i < Results.Count; i++)
        {
            var r = Results[i];
            // Both sides of a row are scanned, so text found in file 1 and file 2 of one row adds
            // two hits for that row.
            CountOccurrences(r.Text1, i);
            CountOccurrences(r.Text2, i);
        }

        if (_matchedIndexes.Count > 0)
        {
            _currentMatchIndex = 0;
            var firstMatch = Results[_matchedIndexes[_currentMatchIndex]];
            CurrentSearchResult = firstMatch;
            ScrollTarget = firstMatch;
        }

        RaiseSearchUI();

        LogEvent($"Search completed. Matches: {_matchedIndexes.Count}");
    }

    /// <summary>
    /// Finds non-overlapping hits by restarting the scan after each match. Example: searching 'aa'
    /// in 'aaaa' matches at 0 and 2, adding the row twice.
    /// </summary>
    private void CountOccurrences(string text, int rowIndex)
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
            index += SearchText.Length;
        }
    }

    /// <summary>
    /// At the last hit this asks whether to restart: Yes wraps to the first hit, and No clears
    /// SearchText, whose setter then empties the hit list.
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

                var first = Results[_matchedIndexes[_currentMatchIndex]];
                CurrentSearchResult = first;
                ScrollTarget = first;

                RaiseSearchUI();
            }
            else
            {
                SearchText = string.Empty;
            }

            return;
        }

        _currentMatchIndex++;

        var next = Results[_matchedIndexes[_currentMatchIndex]];
        CurrentSearchResult = next;
        ScrollTarget = next;

        RaiseSearchUI();
    }

    /// <summary>
    /// Moves back one hit and wraps from the first hit to the last without asking, unlike
    /// SearchNext.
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

        var result = Results[_matchedIndexes[_currentMatchIndex]];

        CurrentSearchResult = result;
        ScrollTarget = result;

        RaiseSearchUI();
    }

    private void RaiseSearchUI()
    {
        OnPropertyChanged(nameof(SearchCount));
        OnPropertyChanged(nameof(CurrentSearchLine));
        OnPropertyChanged(nameof(SearchProgress));
    }

    #endregion

    #region Cancel

    /// <summary>
    /// Cancels the shared source so a running load or compare stops at its next token check; the
    /// log line is written even when nothing is running.
    /// </summary>
    private void Cancel()
    {
    _cancellationTokenSource?.Cancel();

        LogEvent("Cancelled by user");
    }

    #endregion

    #region New

    /// <summary>
    /// Cancels any running work, zeroes all stats, and clears the paths, results, search, filter,
    /// log and loading state. The path backing fields are written directly, and
    /// _suppressAutoCompare is held during the reset so no load starts; the finally restores it
    /// even if a step throws.
    /// </summary>
    private void NewSession()
    {
        _cancellationTokenSource?.Cancel();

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

        _suppressAutoCompare = true;

        try
        {
            Results.Clear();

            _filePath1 = string.Empty;
            _filePath2 = string.Empty;
            OnPropertyChanged(nameof(FilePath1));
            OnPropertyChanged(nameof(FilePath2));

            HasFile1 = false;
            HasFile2 = false;

            // Blank text makes the setter's search return early, so no log line is added before
            // the log is cleared.
            SearchText = string.Empty;
            _matchedIndexes.Clear();
            _currentMatchIndex = -1;
            CurrentSearchResult = null;
            ScrollTarget = null;

            _currentFilter = ResultFilter.All;
            ResultsView.Refresh();
            RaiseFilterUI();
            RaiseSearchUI();

            EventLogs.Clear();

            IsLoadingVisible = false;
            LoadingProgressValue = 0;
            _currentLoadingFile = string.Empty;

            _file1Loaded = false;
            _file2Loaded = false;
            _hasComparedCurrentFiles = false;

            File1Status = string.Empty;
            File2Status = string.Empty;

            // Busy is forced off even if a cancelled operation has not unwound yet; that
            // operation's own finally clears it again later.
            IsBusy = false;
            UpdateIdleStatus();
        }
        finally
        {
            _suppressAutoCompare = false;
        }
    }

    #endregion

    #region Formatting

    /// <summary>
    /// Uses 1024-based units with up to two decimals: 1000 gives '1000 B', 1536 gives '1.5 KB' and
    /// 2621440 gives '2.5 MB'; anything of a megabyte or more stays in MB.
    /// </summary>
    private static string FormatSize(long bytes)
    {
        if (bytes < 1024)
            return $"{bytes} B";

        if (bytes < 1024 * 1024)
            return $"{bytes / 1024.0:0.##} KB";

        return $"{bytes / (1024.0 * 1024.0):0.##} MB";
    }

    #endregion

    private int _loadingProgressValue;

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
    /// The per-file indicator shows only while the overlay is visible and that file is the one
    /// being processed.
    /// </summary>
    public bool IsFile1Loading =>
        IsLoadingVisible && _currentLoadingFile == "File1";

    public bool IsFile2Loading =>
        IsLoadingVisible && _currentLoadingFile == "File2";

    /// <summary>
    /// Raises both per-file indicator properties so the bound indicators switch together.
    /// </summary>
    public void SetCurrentLoadingFile(string fileName)
    {
        _currentLoadingFile = fileName;

        OnPropertyChanged(nameof(IsFile1Loading));
        OnPropertyChanged(nameof(IsFile2Loading));
    }

    private string _currentLoadingFile = string.Empty;

    /// <summary>
    /// Returns the filter and search state to their defaults and raises the search properties so
    /// bound counters show 0/0.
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

    public ICommand ExportCommand { get; }

    /// <summary>
    /// Writes every row of Results, not only the filtered view, as Line, File 1, File 2 and Result
    /// columns, then reports the counts in the log and a message box. Write errors are reported the
    /// same two ways instead of being thrown.
    /// </summary>
    private void ExportToCsv()
    {
        var dlg = new Microsoft.Win32.SaveFileDialog
        {
            Title = "Export Comparison Results",
            Filter = "CSV Files (*.csv)|*.csv",
            DefaultExt = "csv",
            FileName = $"FileCompare_Export_{DateTime.Now:yyyyMMdd_HHmmss}"
        };

        if (dlg.ShowDialog() != true)
            return;

        try
        {
            // Encoding.UTF8 writes a byte-order mark, and false overwrites any existing file.
            using var writer = new System.IO.StreamWriter(dlg.FileName, false, System.Text.Encoding.UTF8);

            // Header
            writer.WriteLine("Line,File 1,File 2,Result");

            foreach (var r in Results)
            {
                // The line number follows the same rule as CurrentSearchLine: file 1's number when
                // positive, else file 2's.
                string lineNo = r.LineNumber1 > 0
                    ? r.LineNumber1.ToString()
                    : r.LineNumber2.ToString();

                string file1 = EscapeCsv(r.Text1 ?? string.Empty);
                string file2 = EscapeCsv(r.Text2 ?? string.Empty);
                string result = r.DiffType.ToString();

                writer.WriteLine($"{lineNo},{file1},{file2},{result}");
            }

            int same = Results.Count(r => r.DiffType == DiffType.Same);
            int diff = Results.Count(r => r.DiffType == DiffType.Diff);

            LogEvent($"Exported {Results.Count} rows to CSV → Same: {same} | Diff: {diff}");

            MessageBox.Show(
                $"Export successful!\n\n{Results.Count} rows exported.\nSame: {same}  |  Diff: {diff}\n\nSaved to:\n{dlg.FileName}",
                "Export Complete",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            LogEvent("Export failed: " + ex.Message);
            MessageBox.Show(
                "Export failed:\n" + ex.Message,
                "Export Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    /// <summary>
    /// Quotes a field only when it holds a comma, quote or line break, doubling inner quotes: a,"b"
    /// becomes "a,""b""".
    /// </summary>
    private static string EscapeCsv(string value)
    {
        if (value.Contains(',') || value.Contains('"') || value.Contains('\n') || value.Contains('\r'))
            return "\"" + value.Replace("\"", "\"\"") + "\"";

        return value;
    }
}
