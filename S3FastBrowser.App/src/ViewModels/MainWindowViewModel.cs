/*
 * Drives the main window of a file browser over the local disk and cloud connections. It keeps the
 * drives and their tree roots, lists the folder shown in the right pane, runs wildcard searches,
 * and turns copy, cut, paste, drag, upload, download, rename and delete into jobs on the shared
 * transfer queue. Listing and search share one cancellation source, so starting either cancels the
 * other, and only the latest run clears the busy flag. Back and forward history are two stacks
 * that NavigateAsync keeps. Prompts go through Dialogs, which the window must set before
 * InitializeAsync or any command runs.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Threading;
using S3FastBrowser.App.Services;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;
using S3FastBrowser.Core.Transfers;
using S3FastBrowser.Core.Util;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace S3FastBrowser.App.ViewModels;

/// Main window state: the drive tree, the file list of the current folder and the query tabs.
public sealed partial class MainWindowViewModel : ObservableObject
{
    /// <summary>
    /// Shared application services: settings, saved connections, the local provider, the transfer
    /// queue and the license. Settings and connections are saved through it.
    /// </summary>
    private readonly AppServices _services;
    /// <summary>
    /// Token source of the listing or search now running. Each new run cancels the previous one and
    /// replaces this field. Each run's finally block compares its own source against this field, so
    /// a run that has been superseded never clears IsBusy.
    /// </summary>
    private CancellationTokenSource? _listCts;
    /// <summary>
    /// In-app clipboard holding the source drive, the copied items and whether pasting moves them.
    /// It is needed because remote items cannot go on the OS clipboard as files. A move paste
    /// clears it, and a copy can be pasted again.
    /// </summary>
    private (DriveViewModel Source, List<StorageItem> Items, bool Move)? _clipboard;
    /// <summary>
    /// Null when the last copy put real files on the OS clipboard, or when writing to the OS
    /// clipboard failed. PasteAsync compares the OS clipboard text with it exactly.
    /// </summary>
    private string? _clipboardStamp;   // path signature of OS-clipboard copies we wrote ourselves

    /// <summary>
    /// The local drive comes first, then one drive per saved connection. The constructor adds
    /// TreeRoots in the same order, which OnLanguageChanged relies on when it uses TreeRoots[0].
    /// </summary>
    public ObservableCollection<DriveViewModel> Drives { get; } = new();
    public ObservableCollection<TreeNodeViewModel> TreeRoots { get; } = new();
    /// <summary>
    /// Rows of the right pane. During a listing, pages are appended as they arrive, and the whole
    /// set is replaced by a sorted copy at the end.
    /// </summary>
    public BulkObservableCollection<FileItemViewModel> Items { get; } = new();
    public PreviewViewModel Preview { get; } = new();

    /// <summary>Runs file dialogs; set by the window once it is open.</summary>
    public IDialogService Dialogs { get; set; } = null!;

    /// <summary>
    /// First drive and first tree root. It is never removed, so navigation falls back to it when
    /// the open connection goes away.
    /// </summary>
    public DriveViewModel LocalDrive { get; }
    public TransfersViewModel Transfers { get; }

    /// <summary>
    /// Drive shown in the right pane. Changing it refreshes the title and the container flags, and
    /// re-evaluates the folder-level commands listed here.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WindowTitle))]
    [NotifyPropertyChangedFor(nameof(IsInsideContainer), nameof(CanCreateContainer))]
    [NotifyCanExecuteChangedFor(nameof(UploadFilesCommand), nameof(UploadFolderCommand), nameof(NewFolderCommand), nameof(PasteCommand), nameof(NewContainerCommand), nameof(GoUpCommand))]
    private DriveViewModel? _currentDrive;

    /// <summary>
    /// Folder shown in the right pane. NavigateAsync stores it in directory form unless it is the
    /// root or a container.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(WindowTitle))]
    [NotifyPropertyChangedFor(nameof(IsInsideContainer), nameof(CanCreateContainer))]
    [NotifyCanExecuteChangedFor(nameof(UploadFilesCommand), nameof(UploadFolderCommand), nameof(NewFolderCommand), nameof(PasteCommand), nameof(NewContainerCommand), nameof(GoUpCommand))]
    private StoragePath _currentPath = StoragePath.Root;

    /// <summary>
    /// LoadCurrentAsync rewrites this from the drive and path, and NavigateAddressAsync parses
    /// whatever the user typed into it.
    /// </summary>
    [ObservableProperty] private string _addressText = string.Empty;
    [ObservableProperty] private string _searchText = string.Empty;
    [ObservableProperty] private string _statusText = Core.Localization.Loc.Get("status_ready");
    [ObservableProperty] private string _selectionText = string.Empty;
    [ObservableProperty] private bool _isBusy;
    /// <summary>
    /// True while Items holds search results rather than a folder listing. Refresh, conflict checks
    /// and reloads after a finished job all behave differently then.
    /// </summary>
    [ObservableProperty] private bool _isSearchMode;
    [ObservableProperty] private bool _showPreview;
    /// <summary>
    /// ShowTransferList depends on both this and IsExplorerActive, so it is re-announced whenever
    /// this changes.
    /// </summary>
    [ObservableProperty, NotifyPropertyChangedFor(nameof(ShowTransferList))]
    private bool _showTransfers = true;

    /// <summary>
    /// Selecting a navigable node navigates the right pane; see OnSelectedTreeNodeChanged.
    /// </summary>
    [ObservableProperty] private TreeNodeViewModel? _selectedTreeNode;

    public ObservableCollection<QueryTabViewModel> QueryTabs { get; } = new();

    /// <summary>
    /// Focused row of the right pane. Changing it re-evaluates the enabled state of every item
    /// command listed here. A multi-row selection is kept separately in _selection.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(
        nameof(OpenCommand), nameof(DownloadCommand), nameof(CopyCommand), nameof(CutCommand),
        nameof(DeleteCommand), nameof(RenameCommand), nameof(PropertiesCommand), nameof(CopyPathCommand),
        nameof(ShareLinkCommand), nameof(VersionsCommand), nameof(QueryCommand), nameof(NewQueryTabCommand), nameof(OpenExternalCommand))]
    private FileItemViewModel? _selectedItem;

    /// <summary>Items currently selected in the right pane.</summary>
    public IReadOnlyList<FileItemViewModel> Selection =>
        _selection.Count > 0 ? _selection : (SelectedItem is { } one ? new[] { one } : Array.Empty<FileItemViewModel>());

    /// <summary>
    /// Set by SetSelection from the view. While it is empty, Selection falls back to SelectedItem
    /// alone, or to nothing.
    /// </summary>
    private IReadOnlyList<FileItemViewModel> _selection = Array.Empty<FileItemViewModel>();
    /// <summary>
    /// _back holds the earlier locations with the most recent on top. _forward holds the locations
    /// left by GoBack and is emptied by any new navigation that records history.
    /// </summary>
    private readonly Stack<Location> _back = new();
    private readonly Stack<Location> _forward = new();

    public MainWindowViewModel(AppServices services)
    {
        _services = services;
        Transfers = new TransfersViewModel(services.Transfers);
        Transfers.JobCompleted += OnJobCompleted;
        LocalDrive = DriveViewModel.ForLocal(services.Local);
        Drives.Add(LocalDrive);
        foreach (var c in services.Connections)
            Drives.Add(DriveViewModel.ForConnection(c));
        foreach (var d in Drives)
            TreeRoots.Add(new TreeNodeViewModel(d, StoragePath.Root, TreeNodeKind.Drive));

        // Both handlers are posted to the UI thread, so they touch bound properties there
        // whichever thread raises the event.
        Core.Localization.Loc.LanguageChanged += () => Dispatcher.UIThread.Post(OnLanguageChanged);
        // A provider that updates its profile causes every connection to be written back,
        // including the changed profile.
        AzureBlobStorageProvider.ProfileUpdated += _ => Dispatcher.UIThread.Post(SaveConnections);
        WatchTrial();
    }

    /// <summary>
    /// Re-reads every localized text this model holds: the local drive name and its tree root, the
    /// title, the status and the trial texts. It then rebuilds the listing under the new language.
    /// Search results are left as they are, because reloading would replace them.
    /// </summary>
    private void OnLanguageChanged()
    {
        LocalDrive.Name = Core.Localization.Loc.Get("drive_local");
        // TreeRoots[0] is the local drive's node, because the constructor adds the local drive
        // first.
        TreeRoots[0].Title = LocalDrive.Name;
        TreeRoots[0].Invalidate();
        OnPropertyChanged(nameof(WindowTitle));
        StatusText = Core.Localization.Loc.Get("status_ready");
        UpdateTrialStatus();
        if (CurrentDrive != null && !IsSearchMode) _ = LoadCurrentAsync();
    }

    /// <summary>Version shown in the footer.</summary>
    public string AppVersion =>
        "v" + (typeof(MainWindowViewModel).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");

    /// <summary>The transfer list is only shown with the explorer in front.</summary>
    public bool ShowTransferList => ShowTransfers && IsExplorerActive;

    /// <summary>
    /// A query tab in front takes precedence. Otherwise the title is the drive name, plus the
    /// folder name when not at the root, then the app name. For example, drive "backup" at folder
    /// "logs" gives "backup — logs" followed by the app name.
    /// </summary>
    public string WindowTitle
    {
        get
        {
            if (ActiveQuery != null)
                return ActiveQuery.Title + " · VBrowser";
            if (CurrentDrive == null)
                return "VBrowser";
            return CurrentDrive.Name + (CurrentPath.IsRoot ? string.Empty : " — " + CurrentPath.Name)
                 + " · VBrowser";
        }
    }

    /// <summary>Inside a real folder (not the drive root), where upload/paste make sense.</summary>
    public bool IsInsideContainer => CurrentDrive != null && !CurrentPath.IsRoot;

    /// <summary>At the top of a cloud connection, where new top-level folders live.</summary>
    public bool CanCreateContainer =>
        CurrentDrive is { IsLocal: false } d && CurrentPath.IsRoot && d.Provider.SupportsContainerCreation;

    /// <summary>
    /// Both flags look only at the focused row, while Selection may hold more rows than that one.
    /// </summary>
    private bool HasSelection => SelectedItem != null;
    private bool HasFileOrFolderSelection => SelectedItem is not null;

    /// <summary>
    /// Call this once the window and Dialogs are ready. It expands and opens the local drive
    /// without a history entry, requeues interrupted transfers and shows any trial notice. It then
    /// starts the delayed update check without awaiting it.
    /// </summary>
    public async Task InitializeAsync()
    {
        TreeRoots[0].IsExpanded = true;
        await NavigateAsync(LocalDrive, StoragePath.Root, addToHistory: false);
        RestorePendingTransfers();
        await ShowTrialNoticesAsync();
        if (_services.Settings.CheckForUpdates) _ = CheckForUpdatesLaterAsync();
    }

    private async Task CheckForUpdatesLaterAsync()
    {
        // After the first paint: a slow or blocked feed must never delay the window coming up.
        await Task.Delay(TimeSpan.FromSeconds(8));
        await CheckForUpdatesAsync(manual: false);
    }

    /// <summary>Asks the feed whether a newer version exists and, if so, installs it.</summary>
    public async Task CheckForUpdatesAsync(bool manual)
    {
        // UpdateService supplies the configured feed. With no feed, only a manual check tells the
        // user anything.
        var updates = new Services.UpdateService(_services);
        if (updates.Feed == null)
        {
            if (manual) await Dialogs.ShowMessageAsync(Loc.Get("update_title"), Loc.Get("update_not_configured"));
            return;
        }

        Core.Updates.UpdateInfo? info;
        // The exception filter separates the two modes: a manual check reports the failure, and
        // the background check returns silently.
        try { info = await updates.CheckAsync(); }
        catch (Exception ex) when (manual)
        {
            await Dialogs.ShowMessageAsync(Loc.Get("update_title"), Loc.F("update_failed", ex.GetBaseException().Message));
            return;
        }
        catch (Exception) { return; }   // background check: a dead connection is not the user's problem
        // Versions are shown and compared as three parts, for example 1.4.2, both in the messages
        // and in the skip setting.
        var current = Services.UpdateService.Current.ToString(3);
        if (info == null)
        {
            if (manual) await Dialogs.ShowMessageAsync(Loc.Get("update_title"), Loc.F("update_latest", current));
            return;
        }

        var version = info.Version.ToString(3);
        // A version the user chose to skip suppresses only background prompts; a manual check
        // still offers it.
        if (!manual && _services.Settings.SkippedVersion == version) return;

        // The choices are 0 (install, or open the release page), 1 (later, the default) and 2
        // (skip this version). The first label depends on whether the feed offers a downloadable
        // asset.
        var answer = await Dialogs.ChooseAsync(Loc.Get("update_title"), Loc.F("update_available", version, current),
            defaultIndex: 1,
            labels: new[] { Loc.Get(info.Asset == null ? "update_open_page" : "update_install"),
                            Loc.Get("update_later"), Loc.Get("update_skip") });
        if (answer == 2) { _services.Settings.SkippedVersion = version; _services.SaveSettings(); return; }
        if (answer != 0) return;

        // Without an asset there is nothing to install, so only the release notes page is opened,
        // and only when the manifest gives one.
        if (info.Asset == null)
        {
            if (info.Manifest.NotesUrl is { } notes) Core.Util.Browser.Open(notes);
            return;
        }

        // Installing replaces the running program, so the user must confirm first whenever any
        // transfer is still active.
        var running = Transfers.Items.Any(i => i.Job.IsActive);
        if (running && !await Dialogs.ConfirmAsync(Loc.Get("update_title"), Loc.Get("update_transfers_running"), Loc.Get("update_install")))
            return;

        try
        {
            // Progress arrives as a percentage and is rounded for the status bar; 42.7 shows as
            // 43.
            var progress = new Progress<double>(p => StatusText = Loc.F("update_downloading", Math.Round(p)));
            var path = await updates.DownloadAsync(info, progress);
            StatusText = Loc.Get("status_ready");
            // When the installer starts, the window is asked to exit so the executable can be
            // replaced. Otherwise a note is shown and the app keeps running.
            if (UpdateService.Launch(info, path))
            {
                ExitRequested?.Invoke();
            }
            else await Dialogs.ShowMessageAsync(Loc.Get("update_title"), Loc.Get("update_reopen_note"));
        }
        catch (Exception ex)
        {
            StatusText = Loc.F("update_failed", ex.GetBaseException().Message);
            await Dialogs.ShowMessageAsync(Loc.Get("update_title"), StatusText);
        }
    }

    /// <summary>Raised when a downloaded build is about to replace this executable.</summary>
    public event Action? ExitRequested;

    /// <summary>Puts any uploads/downloads interrupted by the previous session back in the queue.</summary>
    private void RestorePendingTransfers()
    {
        // Counts only the jobs actually handed back to the queue; skipped and damaged records are
        // not counted.
        var restored = 0;
        foreach (var record in TransferStore.Load())
        {
            // Records name their drives by id, so a connection renamed since last time still
            // resolves. Names and providers are taken from the current drive, not from the record.
            var source = Drives.FirstOrDefault(d => d.Id == record.SourceDriveId);
            var destination = Drives.FirstOrDefault(d => d.Id == record.DestinationDriveId);

            // A connection removed since last run means there is nothing left to resume to.
            if (source == null || destination == null) continue;

            try
            {
                // Byte total, checkpoint, conflict mode and last error are carried over unchanged
                // from the record. Only the state is reset.
                var job = new TransferJob
                {
                    Id = record.Id,
                    Source = source.Provider, SourceDrive = source.Name, SourceDriveId = source.Id, SourcePath = record.SourcePath,
                    Destination = destination.Provider, DestinationDrive = destination.Name, DestinationDriveId = destination.Id, DestinationPath = record.DestinationPath,
                    Kind = record.Kind, DeleteSource = record.DeleteSource, Conflict = record.Conflict,
                    TotalBytes = record.TotalBytes, Checkpoint = record.Checkpoint, Error = record.Error,
                    // A job that had already completed comes back as it was; everything else is queued again.
                    State = record.State == TransferState.Completed
                        ? TransferState.Completed : TransferState.Queued
                };
                _services.Transfers.Restore(job);
                restored++;
            }
            catch { /* a damaged record must not keep the window from opening */ }
        }
        // When nothing was restored, the transfer pane and the status line are left untouched.
        if (restored == 0) return;
        ShowTransfers = true;
        StatusText = Loc.F("transfers_restored", restored);
    }

    /// <summary>Called when the window is closing: flushes the transfer queue and disposes the query tabs.</summary>
    public void OnClosing()
    {
        _services.Transfers.Flush();
        // The tabs are disposed here but stay in QueryTabs.
        foreach (var tab in QueryTabs)
            tab.Dispose();
    }

    // ------------------------------------------------------------- selection

    public void SetSelection(IReadOnlyList<FileItemViewModel> items)
    {
        // The status line counts rows and sums the sizes of files only, since folders carry no
        // total. For example, two files of 1 KB and 3 KB plus one folder report three items and 4
        // KB. A single folder shows the one-item text without a size.
        _selection = items;
        if (items.Count == 0)
        {
            SelectionText = string.Empty;
        }
        else
        {
            var files = items.Where(i => !i.IsDirectory).ToList();
            SelectionText = items.Count == 1
                ? Core.Localization.Loc.Get("sel_one") + (files.Count == 1 ? " · " + files[0].SizeText : string.Empty)
                : Core.Localization.Loc.F("sel_many", items.Count) + (files.Count > 0 ? " · " + Format.Bytes(files.Sum(f => f.Item.Size)) : string.Empty);
        }
        // The preview follows the selection only while it is visible. It receives the item when
        // exactly one is selected, and null otherwise.
        if (ShowPreview)
            Preview.ShowAsync(items.Count == 1 ? items[0] : null);
    }

    /// <summary>
    /// Turning the preview on catches up with any selection made while it was hidden.
    /// </summary>
    partial void OnShowPreviewChanged(bool value)
    {
        if (value)
            Preview.ShowAsync(Selection.Count == 1 ? Selection[0] : null);
    }

    // --------------------------------------------------------------- navigation

    partial void OnSelectedTreeNodeChanged(TreeNodeViewModel? value)
    {
        // Nodes that are not navigable are ignored. Selecting the node of the folder already shown
        // does not reload it.
        if (value == null || !value.IsNavigable) return;
        if (value.Drive == CurrentDrive && value.Path == CurrentPath) return;
        _ = NavigateAsync(value.Drive, value.Path);
    }

    /// <summary>
    /// The old location is recorded only when history is wanted and the location actually changes;
    /// navigating to the folder already shown adds nothing. Every recorded step empties the forward
    /// stack. The path is stored in directory form unless it is a root or a container, so later
    /// comparisons with CurrentPath see one form.
    /// </summary>
    public async Task NavigateAsync(DriveViewModel drive, StoragePath path, bool addToHistory = true)
    {
        if (addToHistory && CurrentDrive != null && (CurrentDrive != drive || CurrentPath != path))
        {
            _back.Push(new Location(CurrentDrive, CurrentPath));
            _forward.Clear();
        }

        CurrentDrive = drive;
        CurrentPath = path.IsRoot || path.IsContainer ? path : path.AsDirectory();
        IsSearchMode = false;
        // The history stacks are not observable, so the Back and Forward commands are told to
        // re-evaluate here.
        GoBackCommand.NotifyCanExecuteChanged();
        GoForwardCommand.NotifyCanExecuteChanged();

        await LoadCurrentAsync();
    }

    /// <summary>
    /// Captures the drive and path first, so a navigation during the awaits cannot change what this
    /// run lists. Pages appear unsorted as they stream in, and the final set is sorted by SortName
    /// under the current culture.
    /// </summary>
    private async Task LoadCurrentAsync()
    {
        // Cancelling the previous run first keeps its late pages out of this listing.
        _listCts?.Cancel();
        var cts = _listCts = new CancellationTokenSource();
        var drive = CurrentDrive!;
        var path = CurrentPath;

        AddressText = FormatAddress(drive, path);
        IsSearchMode = false;   // a plain listing replaces any search results
        Items.ResetWith(Array.Empty<FileItemViewModel>());
        SetSelection(Array.Empty<FileItemViewModel>());
        IsBusy = true;
        StatusText = Core.Localization.Loc.Get("common_loading");

        // The elapsed milliseconds appear in the final status line.
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var all = new List<FileItemViewModel>();
        try
        {
            // Cancellation from this run's own token is swallowed below. Any other cancellation
            // raised by the provider is reported as an error.
            await foreach (var page in drive.Provider.ListAsync(path, cts.Token))
            {
                var batch = page.Select(i => new FileItemViewModel(i, drive)).ToList();
                all.AddRange(batch);
                Items.AddRange(batch);   // first pages appear while later ones are still streaming
                StatusText = Core.Localization.Loc.F("status_loading_n", all.Count);
            }

            // After the last page the pane is rebuilt in sorted order. For example, 12 rows with 3
            // folders report 3 folders and 9 files, along with the byte total of those files.
            Items.ResetWith(all.OrderBy(i => i.SortName, StringComparer.CurrentCulture));
            var dirs = all.Count(i => i.IsDirectory);
            StatusText = Core.Localization.Loc.F("status_listed",
                all.Count, dirs, all.Count - dirs, Format.Bytes(all.Where(i => !i.IsDirectory).Sum(i => i.Item.Size)), sw.ElapsedMilliseconds);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            StatusText = Core.Localization.Loc.F("common_error", ex.GetBaseException().Message);
        }
        finally
        {
            // Only the run that still owns _listCts clears the busy flag. Otherwise a superseded
            // run finishing late would hide the busy state of the newer run.
            if (_listCts == cts)
                IsBusy = false;
        }
    }

    /// <summary>
    /// Local paths are shown as the provider formats them. Cloud paths are prefixed with the drive
    /// name and a colon, which is the form NavigateAddressAsync parses back.
    /// </summary>
    private static string FormatAddress(DriveViewModel drive, StoragePath path) =>
        drive.IsLocal
            ? drive.Provider.FormatPath(path)
            : drive.Name + ":" + drive.Provider.FormatPath(path);

    /// <summary>
    /// The current location goes onto the forward stack before the pop. NavigateAsync is told not
    /// to record history, so the step is not pushed onto the back stack again.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanGoBack))]
    private async Task GoBackAsync()
    {
        if (CurrentDrive == null || _back.Count == 0) return;
        _forward.Push(new Location(CurrentDrive, CurrentPath));
        var previous = _back.Pop();
        await NavigateAsync(previous.Drive, previous.Path, addToHistory: false);
    }
    private bool CanGoBack() => _back.Count > 0;

    [RelayCommand(CanExecute = nameof(CanGoForward))]
    private async Task GoForwardAsync()
    {
        if (CurrentDrive == null || _forward.Count == 0) return;
        _back.Push(new Location(CurrentDrive, CurrentPath));
        var next = _forward.Pop();
        await NavigateAsync(next.Drive, next.Path, addToHistory: false);
    }
    private bool CanGoForward() => _forward.Count > 0;

    /// <summary>
    /// Enabled only below the drive root. It navigates with history, so Back returns to the folder
    /// it left.
    /// </summary>
    [RelayCommand(CanExecute = nameof(IsInsideContainer))]
    private Task GoUpAsync() => CurrentDrive == null
        ? Task.CompletedTask
        : NavigateAsync(CurrentDrive, CurrentPath.Parent);

    /// <summary>
    /// In search mode the search runs again instead of the listing. Otherwise the tree node of the
    /// shown folder is invalidated too, so both panes reload.
    /// </summary>
    [RelayCommand]
    private Task RefreshAsync()
    {
        if (CurrentDrive == null) return Task.CompletedTask;
        if (IsSearchMode) return SearchAsync();
        SelectedTreeNodeRefresh();
        return LoadCurrentAsync();
    }

    /// <summary>
    /// Only the selected tree node is invalidated, and only when it is the folder shown; every
    /// other cached node keeps its children.
    /// </summary>
    private void SelectedTreeNodeRefresh()
    {
        if (SelectedTreeNode is { } node && node.Drive == CurrentDrive && node.Path == CurrentPath)
            node.Invalidate();
    }

    [RelayCommand]
    private async Task NavigateAddressAsync()
    {
        // Drive prefixes are compared ignoring case and tried longest name first. With connections
        // "x" and "x:y", the text "x:y:data" selects "x:y", not "x" with the path "y:data". The
        // local drive never matches by name.
        var text = AddressText.Trim();
        var drive = CurrentDrive ?? LocalDrive;

        // Allow typing "driveName:path" to switch drives.
        foreach (var d in Drives.Where(d => !d.IsLocal).OrderByDescending(d => d.Name.Length))
        {
            if (text.StartsWith(d.Name + ":", StringComparison.OrdinalIgnoreCase))
            {
                drive = d;
                text = text.Substring(d.Name.Length + 1);
                break;
            }
        }

        // The provider returns null for text it cannot parse as one of its paths.
        var path = drive.Provider.ParsePath(text);

        // Local style "C:\…" while another drive is selected.
        if (path == null && !drive.IsLocal && LocalDrive.Provider.ParsePath(text) is { } local)
        {
            drive = LocalDrive;
            path = local;
        }

        // After the message the address bar is reset to the current location, so it never keeps
        // text that does not match the pane.
        if (path == null)
        {
            await Dialogs.ShowMessageAsync(Core.Localization.Loc.Get("addr_invalid_title"), Core.Localization.Loc.F("addr_invalid_msg", AddressText));
            AddressText = FormatAddress(CurrentDrive ?? LocalDrive, CurrentPath);
            return;
        }

        await NavigateAsync(drive, path);
    }

    /// <summary>Ctrl+G: asks for an address and goes there, as the address bar does.</summary>
    [RelayCommand]
    private async Task GotoDialogAsync()
    {
        // An empty or cancelled prompt does nothing. Otherwise the text is parsed the same way as
        // typed addresses.
        var text = await Dialogs.PromptAsync(Core.Localization.Loc.Get("goto_title"), Core.Localization.Loc.Get("goto_prompt"), AddressText);
        if (string.IsNullOrWhiteSpace(text)) return;
        AddressText = text;
        await NavigateAddressAsync();
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task OpenAsync()
    {
        if (SelectedItem != null)
            await OpenItemAsync(SelectedItem);
    }

    /// <summary>Called by double-click: folders navigate, queryable files open a query tab, others open externally.</summary>
    public Task OpenItemAsync(FileItemViewModel item)
    {
        // The order decides the outcome: folders navigate, files the query engine can read open a
        // tab, and everything else goes to the system's default application.
        if (item.IsDirectory) return NavigateAsync(item.Drive, item.Item.Path);
        if (IsQueryable(item)) return OpenQueryTabAsync(item);
        return OpenFileAsync(item);
    }

    [RelayCommand(CanExecute = nameof(CanOpenExternal))]
    private Task OpenExternalAsync() => SelectedItem is { } item ? OpenFileAsync(item) : Task.CompletedTask;

    private bool CanOpenExternal => SelectedItem is { IsDirectory: false };

    /// <summary>
    /// Local files open in place. A cloud file is first downloaded through the transfer queue into
    /// a new subfolder of the temp directory, named by eight hex digits of a new GUID, so two files
    /// with the same name do not collide. OnSucceeded then opens the downloaded file on the UI
    /// thread.
    /// </summary>
    private async Task OpenFileAsync(FileItemViewModel item)
    {
        try
        {
            if (item.Drive.IsLocal)
            {
                ShellHelper.Open(LocalStorageProvider.ToPhysical(item.Item.Path));
            }
            else
            {
                var dir = Path.Combine(Core.Config.AppPaths.TempDirectory, Guid.NewGuid().ToString("N")[..8]);
                Directory.CreateDirectory(dir);
                var local = LocalStorageProvider.FromPhysical(Path.Combine(dir, item.Name));
                _services.Transfers.Enqueue(new TransferJob
                {
                    Source = item.Drive.Provider, SourceDrive = item.Drive.Name, SourceDriveId = item.Drive.Id, SourcePath = item.Item.Path,
                    Destination = _services.Local, DestinationDrive = LocalDrive.Name, DestinationPath = local,
                    TotalBytes = item.Item.Size,
                    OnSucceeded = job => Dispatcher.UIThread.Post(() =>
                    {
                        // The callback runs after the download, outside this method's try block,
                        // so its own failure is reported in the status bar.
                        try { ShellHelper.Open(LocalStorageProvider.ToPhysical(job.DestinationPath)); }
                        catch (Exception ex) { StatusText = Core.Localization.Loc.F("open_failed", ex.Message); }
                    })
                });
                ShowTransfers = true;
                StatusText = Core.Localization.Loc.F("open_downloading", item.Name);
            }
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(Core.Localization.Loc.Get("open_title"), ex.GetBaseException().Message);
        }
    }

    // ------------------------------------------------------------- query tabs

    public bool HasQueryTabs => QueryTabs.Count > 0;

    /// <summary>True while no result tab is in front (the drive trees need it).</summary>
    public bool IsExplorerActive => ActiveQuery == null;

    /// <summary>Files (not folders) whose format the query engine can read.</summary>
    private static bool IsQueryable(FileItemViewModel item) =>
        !item.IsDirectory && Core.Query.QuerySql.IsQueryable(item.Name);

    /// <summary>
    /// True only for a focused file whose name the query engine accepts; folders never qualify.
    /// </summary>
    private bool CanQuery => SelectedItem is { } s && IsQueryable(s);

    [RelayCommand(CanExecute = nameof(CanQuery))]
    private Task QueryAsync() => SelectedItem is { } item ? OpenQueryTabAsync(item) : Task.CompletedTask;

    /// <summary>Ctrl+N: a new query tab over the selected file, as each tab queries one file.</summary>
    [RelayCommand(CanExecute = nameof(CanQuery))]
    private Task NewQueryTabAsync() => QueryAsync();

    /// <summary>
    /// Each call opens a new tab, even for a file that already has one. The tab reads settings
    /// through a delegate, so it sees later changes. It also gets hooks to open the Copilot
    /// settings page and to ask for disclosure consent. The tab is brought to front before
    /// StartAsync runs.
    /// </summary>
    public async Task OpenQueryTabAsync(FileItemViewModel item)
    {
        var tab = new QueryTabViewModel(item.Drive, item.Item.Path, item.Name,
            () => _services.Settings,
            new QueryCopilotHost { OpenSettings = () => OpenSettingsAsync(SettingsTab.Copilot), ConfirmDisclosure = ConfirmCopilotDisclosureAsync }) { Dialogs = Dialogs };
        QueryTabs.Add(tab);
        OnPropertyChanged(nameof(HasQueryTabs));
        ActiveQuery = tab;
        await tab.StartAsync();
    }

    /// <summary>
    /// Consent is stored as the current DisclosureSignature. While the stored value matches, no
    /// dialog appears, and any change to that signature asks again. The text names the provider,
    /// the base URL and whether sample rows are sent. A failed save still returns true, so the
    /// consent holds for this session.
    /// </summary>
    private async Task<bool> ConfirmCopilotDisclosureAsync()
    {
        var settings = _services.Settings.Copilot;
        if (settings.AcceptedDisclosure == settings.DisclosureSignature)
            return true;
        var samples = Loc.Get(settings.SendSampleRows ? "copilot_disclosure_samples_on" : "copilot_disclosure_samples_off");
        var text = Loc.F("copilot_disclosure_text", CopilotSettings.ProviderName(settings.Provider), settings.EffectiveBaseUrl, samples);
        if (!await Dialogs.ConfirmAsync(Loc.Get("copilot_disclosure_title"), text, Loc.Get("copilot_continue")))
            return false;

        settings.AcceptedDisclosure = settings.DisclosureSignature;
        try { _services.SaveSettings(); }
        catch (Exception ex) { StatusText = Loc.F("save_settings_failed", ex.Message); }
        return true;
    }

    [RelayCommand]
    private void ShowExplorer() => ActiveQuery = null;

    [RelayCommand]
    private void SelectQueryTab(QueryTabViewModel tab) => ActiveQuery = tab;

    /// <summary>Ctrl+W: closes the query tab in front; with the explorer in front there is nothing to close.</summary>
    [RelayCommand]
    private void Close()
    {
        if (ActiveQuery is { } tab) CloseQueryTab(tab);
    }

    [RelayCommand]
    private void CloseQueryTab(QueryTabViewModel tab)
    {
        // A tab not in the list is ignored.
        var index = QueryTabs.IndexOf(tab);
        if (index < 0) return;
        if (ActiveQuery == tab)
            ActiveQuery = QueryTabs.Count > 1 ? QueryTabs[index == QueryTabs.Count - 1 ? index - 1 : index + 1] : null;
        QueryTabs.RemoveAt(index);
        OnPropertyChanged(nameof(HasQueryTabs));
        tab.Dispose();
    }

    // ---------------------------------------------------------- pane switching

    [ObservableProperty, NotifyPropertyChangedFor(nameof(IsExplorerActive), nameof(WindowTitle), nameof(ShowTransferList))]
    private QueryTabViewModel? _activeQuery;

    /// <summary>
    /// Moves the IsActive flag from the tab that was in front to the new one. While the explorer is
    /// shown, no tab is flagged.
    /// </summary>
    partial void OnActiveQueryChanged(QueryTabViewModel? oldValue, QueryTabViewModel? newValue)
    {
        if (oldValue != null) oldValue.IsActive = false;
        if (newValue != null) newValue.IsActive = true;
    }

    // ------------------------------------------------------------------ search

    partial void OnSearchTextChanged(string value)
    {
        // Clearing the search box while results are shown returns to the plain folder listing.
        if (string.IsNullOrWhiteSpace(value) && IsSearchMode && CurrentDrive != null)
            _ = LoadCurrentAsync();
    }

    [RelayCommand]
    private async Task SearchAsync()
    {
        // Shares _listCts with LoadCurrentAsync, so a search cancels a running listing and a
        // listing cancels a search. At a drive root it lists the top-level entries first and
        // searches below each one; elsewhere it searches below the current folder. Only the item's
        // own name is matched against the wildcard.
        if (CurrentDrive == null || string.IsNullOrWhiteSpace(SearchText)) return;
        _listCts?.Cancel();
        var cts = _listCts = new CancellationTokenSource();
        var drive = CurrentDrive;
        var matcher = new WildcardMatcher(SearchText);
        var root = CurrentPath;
        IsSearchMode = true;
        IsBusy = true;
        Items.ResetWith(Array.Empty<FileItemViewModel>());
        SetSelection(Array.Empty<FileItemViewModel>());

        int found = 0; long scanned = 0;
        var sw = System.Diagnostics.Stopwatch.StartNew();
        try
        {
            // Search below every top-level folder when at root of a bucket/account.
            var roots = new List<StoragePath>();
            // The root listing is fully read before any recursive scan starts.
            if (root.IsRoot)
            {
                await foreach (var page in drive.Provider.ListAsync(root, cts.Token))
                    roots.AddRange(page.Select(i => i.Path));
            }
            else roots.Add(root);

            var batch = new List<FileItemViewModel>();
            var lastFlush = System.Diagnostics.Stopwatch.StartNew();
            foreach (var r in roots)
            {
                await foreach (var item in drive.Provider.ListRecursiveAsync(r, cts.Token))
                {
                    scanned++;
                    var name = item.Path.Name;
                    if (!matcher.IsMatch(name)) continue;
                    // Show the matching directory itself rather than its children.
                    var shown = item.IsDirectory ? StorageItem.Directory(item.Path, item.LastModified) : item;
                    // The row also receives the formatted parent folder, so a result can show
                    // where it was found.
                    batch.Add(new FileItemViewModel(shown, drive, drive.Provider.FormatPath(item.Path.Parent)));
                    found++;
                    // Matches reach the pane at most about every 250 ms, counted from the last
                    // flush, so a fast scan does not rebuild the list for every item. The check
                    // runs only when a match arrives, so long stretches without matches leave the
                    // status unchanged.
                    if (lastFlush.ElapsedMilliseconds > 250)
                    {
                        Items.AddRange(batch);
                        batch.Clear();
                        lastFlush.Restart();
                        StatusText = Core.Localization.Loc.F("search_progress", SearchText, found, scanned);
                    }
                }
            }
            // The remainder of the last batch is added after the scan. Results stay in provider
            // order and are not sorted.
            Items.AddRange(batch);
            StatusText = Core.Localization.Loc.F("search_done", found, SearchText, scanned, sw.Elapsed.TotalSeconds);
        }
        catch (OperationCanceledException) when (cts.IsCancellationRequested) { }
        catch (Exception ex)
        {
            StatusText = Core.Localization.Loc.F("search_error", ex.GetBaseException().Message);
        }
        finally
        {
            if (_listCts == cts) IsBusy = false;
        }
    }

    [RelayCommand]
    private void CancelLoading()
    {
        // Cancels whichever listing or search holds _listCts, and clears the busy flag at once
        // instead of waiting for that run to notice the token.
        _listCts?.Cancel();
        IsBusy = false;
        StatusText = Core.Localization.Loc.Get("status_canceled");
    }

    [RelayCommand]
    private async Task ClearSearchAsync()
    {
        // In search mode, emptying SearchText already starts a reload through OnSearchTextChanged.
        // This second reload then cancels the first through _listCts.
        SearchText = string.Empty;
        if (CurrentDrive != null) await LoadCurrentAsync();
    }

    // ------------------------------------------------------------- file ops

    [RelayCommand(CanExecute = nameof(IsInsideContainer))]
    private async Task UploadFilesAsync()
    {
        // Enabled only inside a folder, because uploads need a destination below the drive root.
        var files = await Dialogs.PickFilesAsync(Core.Localization.Loc.Get("pick_upload_files"));
        if (files.Count > 0)
            await CopyLocalPathsHereAsync(files);
    }

    [RelayCommand(CanExecute = nameof(IsInsideContainer))]
    private async Task UploadFolderAsync()
    {
        var folder = await Dialogs.PickFolderAsync(Core.Localization.Loc.Get("pick_upload_folder"));
        if (folder != null)
            await CopyLocalPathsHereAsync(new[] { folder });
    }

    /// <summary>Uploads the given O.S. files/folders into the folder the right pane is showing.</summary>
    public async Task CopyLocalPathsHereAsync(IReadOnlyList<string> paths)
    {
        // Also serves OS files pasted from the clipboard. At a drive root there is no folder to
        // hold them, so the user is told instead. Paths that are neither an existing folder nor an
        // existing file are skipped without notice.
        if (!IsInsideContainer || CurrentDrive == null)
        {
            await Dialogs.ShowMessageAsync(Core.Localization.Loc.Get("tb_upload"), Core.Localization.Loc.Get("upload_need_folder"));
            return;
        }

        var sources = new List<StorageItem>();
        foreach (var p in paths)
        {
            if (Directory.Exists(p))
            {
                // The trim handles a drive root such as C:\, whose DirectoryInfo name keeps the
                // separator; the result is "C".
                var name = new DirectoryInfo(p).Name.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar, ':');
                sources.Add(new StorageItem { Path = LocalStorageProvider.FromPhysical(p, true), Name = name, Type = StorageItemType.Directory });
            }
            else if (File.Exists(p))
            {
                var fi = new FileInfo(p);
                sources.Add(new StorageItem { Path = LocalStorageProvider.FromPhysical(p), Name = fi.Name, Type = StorageItemType.File, Size = fi.Length, LastModified = fi.LastWriteTime });
            }
        }

        if (sources.Count > 0)
            await StartCopyAsync(LocalDrive, sources, CurrentDrive, CurrentPath, move: false);
    }

    [RelayCommand(CanExecute = nameof(HasFileOrFolderSelection))]
    private async Task DownloadAsync()
    {
        // Every item is read through the first item's drive, and a folder picker supplies the
        // local target.
        var items = Selection.ToList();
        if (items.Count == 0) return;

        var folder = await Dialogs.PickFolderAsync(Core.Localization.Loc.Get("pick_download_folder"));
        if (folder == null) return;

        await StartCopyAsync(items[0].Drive, items.Select(i => i.Item).ToList(), LocalDrive, LocalStorageProvider.FromPhysical(folder, true), move: false);
    }

    [RelayCommand(CanExecute = nameof(HasFileOrFolderSelection))]
    private Task CopyAsync() => SetClipboardAsync(cut: false);

    [RelayCommand(CanExecute = nameof(HasFileOrFolderSelection))]
    private Task CutAsync() => SetClipboardAsync(cut: true);

    private async Task SetClipboardAsync(bool cut)
    {
        var items = Selection.ToList();
        if (items.Count == 0) return;

        // The in-app clipboard is set in every case, whatever happens to the OS clipboard below.
        _clipboard = (items[0].Drive, items.Select(i => i.Item).ToList(), cut);
        StatusText = Core.Localization.Loc.F(cut ? "clip_cut" : "clip_copied", items.Count);

        try
        {
            if (items[0].Drive.IsLocal && !cut)
            {
                // Real files on disk: put them on the O.S. clipboard too.
                _clipboardStamp = null;
                await Dialogs.SetClipboardFilesAsync(items.Select(i => LocalStorageProvider.ToPhysical(i.Item.Path)).ToList());
            }
            else
            {
                // Remote can only travel as text: record what we offered so a later paste
                // can tell our own copy from something the user copied somewhere else.
                _clipboardStamp = string.Join(Environment.NewLine, items.Select(PathText));
                await Dialogs.SetClipboardTextAsync(_clipboardStamp);
            }
        }
        catch { _clipboardStamp = null; /* O.S. clipboard unavailable; in-app copy still works. */ }
    }

    private bool CanPaste() => IsInsideContainer;

    [RelayCommand(CanExecute = nameof(CanPaste))]
    private async Task PasteAsync()
    {
        if (CurrentDrive == null) return;

        IReadOnlyList<string> osFiles = Array.Empty<string>();
        string? osText = null;
        try
        {
            osFiles = await Dialogs.GetClipboardFilesAsync();
            if (osFiles.Count == 0) osText = await Dialogs.GetClipboardTextAsync();
        }
        catch { /* clipboard access can fail in sandboxes */ }

        if (_clipboard != null)
        {
            var clip = _clipboard.Value;
            // True when the OS clipboard holds exactly the files of our own local copy, compared
            // as a set, ignoring case and order.
            var ownLocal = clip.Source.IsLocal && !clip.Move && osFiles.Count > 0
                && new HashSet<string>(osFiles, StringComparer.OrdinalIgnoreCase)
                    .SetEquals(clip.Items.Select(i => LocalStorageProvider.ToPhysical(i.Path)));
            // True when the OS clipboard has no files and its text equals the stamp written by our
            // last remote or cut copy.
            var ownText = osFiles.Count == 0 && _clipboardStamp != null && osText != null && osText == _clipboardStamp;

            // A real file manager pastes whatever was copied last. Our remembered clipboard
            // gives way only when the O.S. clipboard holds other files.
            if (osFiles.Count == 0 || ownLocal || ownText)
            {
                await StartCopyAsync(clip.Source, clip.Items, CurrentDrive, CurrentPath, clip.Move);
                // A move empties the clipboard once it is queued, since its sources will be gone;
                // a copy stays for another paste.
                if (clip.Move) _clipboard = null;
                return;
            }
            // Other files were copied since, so the remembered clipboard is dropped and those
            // files are uploaded instead.
            _clipboard = null;
        }

        if (osFiles.Count > 0)
            await CopyLocalPathsHereAsync(osFiles);
        else
            StatusText = Core.Localization.Loc.Get("clip_empty");
    }

    // -------------------------------------------------- drag out to the shell

    /// <summary>Largest selection a drag may take out: it is staged in full before the shell sees it.</summary>
    public const long MaxDragOutBytes = 256L * 1024 * 1024;

    /// <summary>
    /// Local items can always be dragged. Once any item is from a cloud drive, no item may be a
    /// folder and the sizes together may not exceed 256 MiB (268,435,456 bytes). For example, two
    /// 100 MiB files pass and three do not.
    /// </summary>
    public bool CanDragOut(IReadOnlyList<FileItemViewModel> items)
    {
        if (items.Count == 0) return false;
        if (!items.All(i => i.Drive.IsLocal))
        {
            // A folder holds an unknown number of files; plain files must fit the staging limit together.
            return items.All(i => !i.IsDirectory) && items.Sum(i => i.Item.Size) <= MaxDragOutBytes;
        }
        return true;
    }

    /// <summary>
    /// Returns a local path for the shell to drag: the item itself on an O.S. drive, or a staged
    /// copy on a cloud drive. The staged file lives below <see cref="Core.Config.AppPaths.TempDirectory"/>.
    /// </summary>
    public string StageForDragOut(FileItemViewModel item)
    {
        if (item.Drive.IsLocal) return LocalStorageProvider.ToPhysical(item.Item.Path);

        // Each drag gets its own "drag-" folder with eight GUID hex digits. The copy uses a new
        // engine whose memory budget is the drag limit, not the shared queue. The method blocks
        // until the copy finishes because it returns the path directly. Task.Run keeps the awaited
        // work off the calling thread's context while that thread waits.
        var dir = Path.Combine(Core.Config.AppPaths.TempDirectory, "drag-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(dir);
        var target = LocalStorageProvider.FromPhysical(Path.Combine(dir, item.Name));
        var engine = new TransferEngine(new MemoryBudget(MaxDragOutBytes));
        var result = System.Threading.Tasks.Task.Run(() =>
            engine.CopyAsync(item.Drive.Provider, item.Item.Path, _services.Local, target, _services.Settings,
                _ => { }, null, CancellationToken.None)).GetAwaiter().GetResult();
        // A copy whose verification reports a mismatch is refused with the engine's detail, so the
        // shell never receives a file that failed that check.
        if (result.Verification == VerificationState.Mismatch)
            throw new InvalidDataException(result.Detail);
        return LocalStorageProvider.ToPhysical(target);
    }

    public void ReportDragOutTooLarge()
        => StatusText = Core.Localization.Loc.F("drag_out_too_large", Format.Bytes(MaxDragOutBytes));

    /// <summary>Drop of the right-pane selection onto a tree folder.</summary>
    public async Task DropOnTreeNodeAsync(TreeNodeViewModel node, bool move)
    {
        var items = Selection.ToList();
        // Drops on a drive root are ignored, since files there need a folder to go into.
        if (items.Count == 0 || node.Path.IsRoot) return;
        await StartCopyAsync(items[0].Drive, items.Select(i => i.Item).ToList(), node.Drive, node.Path, move);
    }

    private async Task StartCopyAsync(DriveViewModel sourceDrive, IReadOnlyList<StorageItem> items, DriveViewModel destDrive, StoragePath destDir, bool move)
    {
        // Turns a selection into queued transfers. A move into the folder the items already sit in
        // does nothing, while a copy there gives every item a new copy name. Putting a folder
        // inside itself is refused. Otherwise, existing names in the target are looked up and the
        // user picks replace, skip or cancel, with cancel as the default.
        destDir = destDir.AsDirectory();

        // Moving files onto themselves would be silly.
        var sameDrive = sourceDrive == destDrive;
        // Every item's parent must equal destDir. A mixed selection, such as search results from
        // several folders, is therefore treated as a normal copy.
        var sameDir = sameDrive && items.All(i => i.Path.Parent == destDir);
        if (sameDir && move)
            return;

        // Don't "paste" a folder into itself.
        foreach (var dir in items.Where(i => i.IsDirectory))
        {
            // For example, copying the folder a/ into a/b/ on the same drive is refused, because
            // the destination lies inside the source.
            if (sameDrive && destDir.IsInside(dir.Path.AsDirectory()))
            {
                await Dialogs.ShowMessageAsync(Core.Localization.Loc.Get("invalid_op_title"), Core.Localization.Loc.F(move ? "move_into_itself" : "copy_into_itself", dir.Name));
                return;
            }
        }

        // Copying within one folder: every copy gets a new name, nothing is skipped.
        Func<string, string>? rename = null;
        var conflict = ConflictMode.Overwrite;
        if (sameDir)
        {
            // Names come from the rows in the pane. The set grows as names are handed out, so
            // items in one paste never get the same name.
            var existing = Items.Select(i => i.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
            rename = name => UniqueCopyName(name, existing);
        }
        else
        {
            // Check the destination for names that already exist.
            var conflicts = await FindConflictsAsync(destDrive, destDir, items);
            if (conflicts.Count > 0)
            {
                // At most five names are listed, followed by one line counting the rest; eight
                // conflicts show five names and a line for the other three.
                var list = string.Join("\n", conflicts.Take(5).Select(c => "• " + c)) + (conflicts.Count > 5 ? "\n" + Core.Localization.Loc.F("conflict_more", conflicts.Count - 5) : string.Empty);
                var answer = await Dialogs.ChooseAsync(Core.Localization.Loc.Get("conflict_title"),
                    Core.Localization.Loc.F("conflict_msg", conflicts.Count, FormatAddress(destDrive, destDir), list),
                    defaultIndex: 2,
                    labels: new[] { Core.Localization.Loc.Get("conflict_replace"), Core.Localization.Loc.Get("conflict_skip"), Core.Localization.Loc.Get("common_cancel") });
                // A closed dialog returns null, which counts as cancel.
                if (answer is null or 2) return;
                conflict = answer == 0 ? ConflictMode.Overwrite : ConflictMode.Skip;
            }
        }

        ShowTransfers = true;
        StatusText = Core.Localization.Loc.F(move ? "preparing_move" : "preparing_copy", items.Count);
        try
        {
            var sources = items.Select(i => new CopySource(sourceDrive.Provider, sourceDrive.Name, i, sourceDrive.Id)).ToList();
            // Expanding folders into jobs can take a while, so queueing runs on the thread pool.
            // The number of queued jobs it returns goes to the status bar.
            var enqueued = await Task.Run(() => _services.Transfers.EnqueueCopyAsync(
                sources, destDrive.Provider, destDrive.Name, destDir, move, conflict, rename,
                CancellationToken.None, destDrive.Id));
            StatusText = Core.Localization.Loc.F("queued_n", enqueued);
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(Core.Localization.Loc.Get("prepare_error_title"), ex.GetBaseException().Message);
        }
    }

    private async Task<List<string>> FindConflictsAsync(DriveViewModel destDrive, StoragePath destDir, IReadOnlyList<StorageItem> items)
    {
        // If we already show exactly that folder, the loaded listing is the answer.
        if (destDrive == CurrentDrive && destDir == CurrentPath && !IsSearchMode)
        {
            // When the destination is the folder on screen, the names are matched against the
            // listing instead of asking the provider, ignoring case where the local disk does.
            var names = Items.Select(i => i.Name).ToHashSet(destDrive.IsLocal && (OperatingSystem.IsWindows() || OperatingSystem.IsMacOS())
                ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal);
            // Only the names of items that also appear in the listing are reported.
            return items.Where(i => names.Contains(i.Name)).Select(i => i.Name).ToList();
        }

        // Otherwise probe each item (at most 200) instead of listing a possibly huge folder.
        var result = new List<string>();
        // Items past the first 200 are not probed and never count as conflicts. A probe that
        // throws is not a conflict either.
        foreach (var item in items.Take(200))
        {
            try
            {
                var target = destDir.Child(item.Name, item.IsDirectory);
                if (await destDrive.Provider.GetItemAsync(target) != null)
                    result.Add(item.Name);
            }
            catch { /* probing failures are not conflicts */ }
        }
        return result;
    }

    /// <summary>
    /// Copy names come from localized templates: first without a number, then numbered from 2 until
    /// the name is free. A name with no base part, such as ".env", keeps the whole name as its base
    /// with no extension. The chosen name is added to the set, so the next item in the same paste
    /// avoids it.
    /// </summary>
    private static string UniqueCopyName(string name, HashSet<string> existing)
    {
        var ext = Path.GetExtension(name);
        var baseName = Path.GetFileNameWithoutExtension(name);
        if (string.IsNullOrEmpty(baseName)) { baseName = name; ext = string.Empty; }
        var candidate = Core.Localization.Loc.F("copy_name", baseName, ext);
        for (var i = 2; existing.Contains(candidate); i++)
            candidate = Core.Localization.Loc.F("copy_name_n", baseName, ext, i);
        existing.Add(candidate);
        return candidate;
    }

    /// <summary>
    /// Ignored while there is no drive, while search results are shown or while a load is running.
    /// A job affects the pane when its destination sits directly in the shown folder, or when a
    /// move removed its source from that folder. It also does when the job landed deeper inside a
    /// folder that no row shows yet, for example new/sub/file when "new" is not listed.
    /// </summary>
    private void OnJobCompleted(TransferJob job)
    {
        if (CurrentDrive == null || IsSearchMode || IsBusy) return;
        // Only refresh when this job actually changed what we are showing.
        var shownProvider = CurrentDrive.Provider;
        var shows =
            (job.Destination == shownProvider && job.DestinationPath.Parent == CurrentPath) ||
            (job.DeleteSource && job.Source == shownProvider && job.SourcePath.Parent == CurrentPath) ||
            (job.Destination == shownProvider && job.DestinationPath.IsInside(CurrentPath) && !Items.Any(i => job.DestinationPath.IsInside(i.Item.Path.AsDirectory())));
        if (shows) ScheduleRefresh();
    }

    /// <summary>Coalesces bursts of completions (many small files) into one reload.</summary>
    private DispatcherTimer? _refreshDebounce;
    /// <summary>
    /// Every call restarts one shared 800 ms timer, so a burst of completions reloads once, 800 ms
    /// after the last. The tick stops the timer and reloads only if nothing is loading and no
    /// search is shown.
    /// </summary>
    private void ScheduleRefresh()
    {
        _refreshDebounce ??= new DispatcherTimer(TimeSpan.FromMilliseconds(800), DispatcherPriority.Background, (_, _) =>
        {
            _refreshDebounce!.Stop();
            if (!IsBusy && !IsSearchMode && CurrentDrive != null)
                _ = LoadCurrentAsync();
        });
        _refreshDebounce.Stop();
        _refreshDebounce.Start();
    }

    [RelayCommand(CanExecute = nameof(IsInsideContainer))]
    private async Task NewFolderAsync()
    {
        if (CurrentDrive == null) return;
        var name = await Dialogs.PromptAsync(Core.Localization.Loc.Get("tb_new_folder"), Core.Localization.Loc.Get("new_folder_prompt"), Core.Localization.Loc.Get("new_folder_default"));
        if (string.IsNullOrWhiteSpace(name)) return;
        // Surrounding spaces and slashes are dropped, so " /logs/ " becomes "logs". A slash or
        // backslash still inside the name is refused.
        name = name.Trim().Trim('/');
        if (name.Contains('/') || name.Contains('\\'))
        {
            await Dialogs.ShowMessageAsync(Core.Localization.Loc.Get("invalid_name_title"), Core.Localization.Loc.Get("invalid_name_slash"));
            return;
        }
        try
        {
            await CurrentDrive.Provider.CreateDirectoryAsync(CurrentPath.Child(name, isDirectory: true));
            SelectedTreeNodeRefresh();
            await LoadCurrentAsync();
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(Core.Localization.Loc.Get("create_folder_error"), ex.GetBaseException().Message);
        }
    }

    /// <summary>Creates an S3 bucket or Azure container under the current cloud connection's root.</summary>
    [RelayCommand(CanExecute = nameof(CanCreateContainer))]
    private async Task NewContainerAsync()
    {
        if (CurrentDrive == null) return;
        // ContainerLabel is the drive's word for a top-level folder, lowercased to fit into the
        // dialog texts.
        var kind = CurrentDrive.ContainerLabel.ToLowerInvariant();
        var name = await Dialogs.PromptAsync(
            Core.Localization.Loc.F("new_container_title", kind),
            Core.Localization.Loc.F("new_container_prompt", kind),
            string.Empty);
        if (string.IsNullOrWhiteSpace(name)) return;
        try
        {
            // The name is trimmed but not otherwise checked here; the provider decides what it
            // accepts.
            await CurrentDrive.Provider.CreateContainerAsync(name.Trim());
            // The tree caches its children, and a new container would otherwise stay hidden
            // until the drive node was collapsed and expanded again.
            TreeRoots.FirstOrDefault(n => n.Drive == CurrentDrive)?.Invalidate();
            await LoadCurrentAsync();
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(
                Core.Localization.Loc.F("create_container_error", kind),
                ex.GetBaseException().Message);
        }
    }

    [RelayCommand(CanExecute = nameof(HasFileOrFolderSelection))]
    private async Task DeleteAsync()
    {
        // The confirmation names a single item in quotes or counts several, adds a note when
        // folders are included, and adds a warning that differs between local and cloud drives.
        var items = Selection.ToList();
        if (items.Count == 0) return;
        // Every path is deleted through the first item's drive, in one provider call.
        var drive = items[0].Drive;
        var folders = items.Count(i => i.IsDirectory);
        var what = items.Count == 1 ? "\"" + items[0].Name + "\"" : Core.Localization.Loc.F("delete_n_items", items.Count);
        var extra = folders > 0 ? "\n\n" + Core.Localization.Loc.Get("delete_folders_note") : string.Empty;
        var warning = "\n" + Core.Localization.Loc.Get(drive.IsLocal ? "delete_local_warning" : "delete_cloud_warning");
        if (!await Dialogs.ConfirmAsync(Core.Localization.Loc.Get("menu_delete"), Core.Localization.Loc.F("delete_confirm", what) + extra + warning, Core.Localization.Loc.Get("menu_delete"), destructive: true))
            return;

        IsBusy = true;
        try
        {
            var progress = new Progress<int>(n => StatusText = Core.Localization.Loc.F("deleting_n", n));
            // Progress reports a running count. The Progress object was created on the UI thread,
            // so its updates of StatusText are posted back there.
            await Task.Run(() => drive.Provider.DeleteAsync(items.Select(i => i.Item.Path).ToList(), progress));
            StatusText = Core.Localization.Loc.F("deleted", what);
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(Core.Localization.Loc.Get("delete_error"), ex.GetBaseException().Message);
        }
        finally
        {
            IsBusy = false;
        }

        // The pane is reloaded even when the delete failed, so it shows what is actually left.
        SelectedTreeNodeRefresh();
        if (IsSearchMode) await SearchAsync();
        else await LoadCurrentAsync();
    }

    [RelayCommand(CanExecute = nameof(HasFileOrFolderSelection))]
    private async Task RenameAsync()
    {
        // Top-level containers are never renamed from here.
        if (SelectedItem is not { } item || item.Item.Type == StorageItemType.Container) return;

        var name = await Dialogs.PromptAsync(Core.Localization.Loc.Get("menu_rename"), Core.Localization.Loc.Get("rename_prompt"), item.Name);
        if (string.IsNullOrWhiteSpace(name) || name == item.Name) return;
        name = name.Trim();
        if (name.Contains('/') || name.Contains('\\'))
        {
            await Dialogs.ShowMessageAsync(Core.Localization.Loc.Get("invalid_name_title"), Core.Localization.Loc.Get("invalid_name_slash"));
            return;
        }

        try
        {
            // Local items are moved on disk directly. Trimming the trailing separator makes a
            // folder path give its real parent, so C:\data\logs\ yields C:\data.
            if (item.Drive.IsLocal)
            {
                var src = LocalStorageProvider.ToPhysical(item.Item.Path);
                var dst = Path.Combine(Path.GetDirectoryName(src.TrimEnd(Path.DirectorySeparatorChar))!, name);
                if (item.IsDirectory) Directory.Move(src, dst);
                else File.Move(src, dst);
                SelectedTreeNodeRefresh();
                await LoadCurrentAsync();
            }
            else
            {
                // S3/Azure have no rename: copy to the new name, then delete the
                // original, using the same engine as every other move (it verifies the copy).
                // A name that is taken is replaced only when the user chooses so, as in a copy.
                var parent = item.Item.Path.Parent;
                // An existing target brings up the conflict choice. Any answer other than replace,
                // including skip, ends the rename.
                if (await item.Drive.Provider.GetItemAsync(parent.Child(name, item.IsDirectory)) != null
                    && await Dialogs.ChooseAsync(Core.Localization.Loc.Get("conflict_title"),
                        Core.Localization.Loc.F("conflict_msg", 1, FormatAddress(item.Drive, parent), "• " + name),
                        defaultIndex: 2,
                        labels: new[] { Core.Localization.Loc.Get("conflict_replace"), Core.Localization.Loc.Get("conflict_skip"), Core.Localization.Loc.Get("common_cancel") }) != 0)
                    return;
                // The rename argument selects the overload below. It queues a move with overwrite
                // and a fixed target name, without the conflict and folder-into-itself checks of
                // the other overload.
                await StartCopyAsync(item.Drive, new[] { item.Item }, item.Drive, item.Item.Path.Parent, move: true, rename: name);
            }
        }
        catch (Exception ex)
        {
            await Dialogs.ShowMessageAsync(Core.Localization.Loc.Get("rename_error"), ex.GetBaseException().Message);
        }
    }

    /// <summary>Queues the move that implements a cloud-side rename (see RenameAsync).</summary>
    private async Task StartCopyAsync(DriveViewModel drive, IReadOnlyList<StorageItem> items, DriveViewModel destDrive, StoragePath destDir, bool move, string rename)
    {
        ShowTransfers = true;
        var sources = items.Select(i => new CopySource(drive.Provider, drive.Name, i, drive.Id)).ToList();
        // The rename function ignores the original name and returns the new one for every item,
        // which is why the caller passes exactly one item.
        await Task.Run(() => _services.Transfers.EnqueueCopyAsync(
            sources, destDrive.Provider, destDrive.Name, destDir, move, ConflictMode.Overwrite, _ => rename, CancellationToken.None, destDrive.Id));
        StatusText = Core.Localization.Loc.F("renaming", items[0].Name, rename);
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task PropertiesAsync()
    {
        if (SelectedItem == null) return;
        var vm = new PropertiesViewModel(SelectedItem);
        // Loading is started without being awaited, so the dialog appears at once; Cancel is
        // called once the dialog has closed.
        vm.LoadAsync();
        await Dialogs.ShowPropertiesAsync(vm);
        vm.Cancel();
    }

    /// <summary>
    /// Only files on a provider that reports a maximum link validity qualify; a null value means no
    /// links at all.
    /// </summary>
    private bool CanShareLink =>
        SelectedItem is { IsDirectory: false } s && s.Drive?.Provider?.MaxShareLinkValidity != null;

    [RelayCommand(CanExecute = nameof(CanShareLink))]
    private async Task ShareLinkAsync()
    {
        // Folders in the selection are dropped, and the first remaining file's provider decides
        // whether links are possible.
        var items = Selection.Where(i => !i.IsDirectory).ToList();
        if (items.Count == 0 || items[0].Drive.Provider.MaxShareLinkValidity is null) return;
        await Dialogs.ShowShareLinkAsync(new ShareLinkViewModel(items, Dialogs.SetClipboardTextAsync));
    }

    private bool CanVersions =>
        SelectedItem is { IsDirectory: false } s && s.Drive?.Provider?.SupportsVersions == true;

    [RelayCommand(CanExecute = nameof(CanVersions))]
    private async Task VersionsAsync()
    {
        if (SelectedItem is not { IsDirectory: false } item) return;
        // The delegate lets the versions dialog refresh the pane, or rerun the search, when it
        // calls it.
        await Dialogs.ShowVersionsAsync(new VersionsViewModel(item, Dialogs, () => RefreshAsync()));
    }

    [RelayCommand(CanExecute = nameof(HasSelection))]
    private async Task CopyPathAsync()
    {
        if (SelectedItem is not { } item) return;
        var text = PathText(item);
        await Dialogs.SetClipboardTextAsync(text);
        StatusText = Core.Localization.Loc.F("path_copied", text);
    }

    /// <summary>How a user would address the item outside the app (file path or s3:// URL).</summary>
    private static string PathText(FileItemViewModel item) => item.Drive.Kind switch
    {
        ProviderKind.Local => LocalStorageProvider.ToPhysical(item.Item.Path),
        ProviderKind.S3 => "s3://" + item.Item.Path.Container + "/" + item.Item.Path.Key,
        _ => item.Drive.Provider.FormatPath(item.Item.Path),
    };

    [RelayCommand]
    private async Task NewConnectionAsync()
    {
        // A null result means the dialog was cancelled. The profile is saved with the others
        // before its drive and tree root are added. Selecting the new node then navigates to it
        // through OnSelectedTreeNodeChanged.
        var profile = await Dialogs.EditConnectionAsync();
        if (profile == null) return;
        _services.Connections.Add(profile);
        SaveConnections();
        var drive = DriveViewModel.ForConnection(profile);
        Drives.Add(drive);
        var node = new TreeNodeViewModel(drive, StoragePath.Root, TreeNodeKind.Drive);
        TreeRoots.Add(node);
        SelectedTreeNode = node;
        node.IsExpanded = true;
    }

    /// <summary>
    /// Connection commands act on the cloud drive of the selected tree node, else on the cloud
    /// drive shown, else on nothing; the local drive is never chosen.
    /// </summary>
    private DriveViewModel? ContextDrive =>
        (SelectedTreeNode?.Drive) switch
        {
            { IsLocal: false } d => d,
            _ when CurrentDrive is { IsLocal: false } d => d,
            _ => null,
        };

    [RelayCommand]
    private async Task EditConnectionAsync()
    {
        var drive = ContextDrive;
        if (drive?.Profile == null)
        {
            await Dialogs.ShowMessageAsync(Core.Localization.Loc.Get("conn_edit"), Core.Localization.Loc.Get("select_connection"));
            return;
        }
        var updated = await Dialogs.EditConnectionAsync(drive.Profile);
        if (updated == null) return;

        // Profiles are matched by id, so a renamed connection replaces its own entry. An id not
        // found leaves the saved list as it was, and the list is still saved.
        var i = _services.Connections.FindIndex(c => c.Id == updated.Id);
        if (i >= 0) _services.Connections[i] = updated;
        SaveConnections();

        drive.Update(updated);
        var node = TreeRoots.FirstOrDefault(n => n.Drive == drive);
        if (node != null) { node.Title = updated.Name; node.Invalidate(); }
        // When the edited drive is open, it reloads at its root without a history entry, since its
        // settings may point somewhere else now.
        if (CurrentDrive == drive)
            await NavigateAsync(drive, StoragePath.Root, addToHistory: false);
    }

    [RelayCommand]
    private async Task RemoveConnectionAsync()
    {
        var drive = ContextDrive;
        if (drive?.Profile == null) return;
        if (!await Dialogs.ConfirmAsync(Core.Localization.Loc.Get("menu_remove_connection"), Core.Localization.Loc.F("remove_conn_msg", drive.Name), Core.Localization.Loc.Get("common_remove"), destructive: true))
            return;

        // Every saved profile with that id is removed before the drive and its tree root leave the
        // window.
        _services.Connections.RemoveAll(c => c.Id == drive.Profile.Id);
        SaveConnections();
        Drives.Remove(drive);
        var node = TreeRoots.FirstOrDefault(n => n.Drive == drive);
        if (node != null) TreeRoots.Remove(node);
        // Removing the connection that is open falls back to the local drive, without recording
        // the removed one in the history.
        if (CurrentDrive == drive)
            await NavigateAsync(LocalDrive, StoragePath.Root, addToHistory: false);
    }

    /// <summary>
    /// A failed save is shown in the status bar rather than thrown, because this also runs from
    /// handlers posted to the UI thread.
    /// </summary>
    private void SaveConnections()
    {
        try { _services.SaveConnections(); }
        catch (Exception ex) { StatusText = Core.Localization.Loc.F("save_conn_failed", ex.Message); }
    }

    [RelayCommand] private Task SettingsAsync() => OpenSettingsAsync(SettingsTab.General);

    /// <summary>Opens the settings window; <paramref name="tab"/> picks the page it starts on.</summary>
    private async Task OpenSettingsAsync(SettingsTab tab)
    {
        // The license view model lives only while the dialog is open, and a null result means
        // cancelled. Theme and language are applied at once, and each query tab refreshes its
        // Copilot state. A changed hidden-files setting reloads the listing when a local folder is
        // shown.
        TransferSettings? updated;
        using (var license = new LicenseViewModel(_services.License))
            updated = await Dialogs.EditSettingsAsync(_services.Settings, license, tab);

        if (updated == null) return;
        // This must be read before the assignment below, which would make both sides equal.
        var refreshListing = updated.ShowHiddenLocalFiles != _services.Settings.ShowHiddenLocalFiles;
        _services.Settings = updated;
        try { _services.SaveSettings(); }
        catch (Exception ex) { StatusText = Core.Localization.Loc.F("save_settings_failed", ex.Message); }
        App.ApplyTheme(updated.Theme);
        Core.Localization.Loc.SetLanguage(updated.Language);
        foreach (var query in QueryTabs)
            query.RefreshCopilot();
        if (refreshListing && CurrentDrive?.IsLocal == true)
            await LoadCurrentAsync();
    }

    [RelayCommand]
    private Task AboutAsync() => Dialogs.ShowAboutAsync(() => CheckForUpdatesAsync(manual: true));

    [RelayCommand]
    private void TogglePreview() => ShowPreview = !ShowPreview;

    [RelayCommand]
    private void ToggleTransfers() => ShowTransfers = !ShowTransfers;

    // ------------------------------------------------------- trial warnings

    /// <summary>Descending countdown figure, refreshed every half-hour and once at launch.</summary>
    private static readonly TimeSpan TrialStatusInterval = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Created on the first trial update and reused; it is stopped once the license is no longer a
    /// trial.
    /// </summary>
    private DispatcherTimer? _trialTimer;

    [ObservableProperty] private bool _showTrialStatus;
    [ObservableProperty] private string _trialStatusText = string.Empty;
    [ObservableProperty] private string? _trialStatusTip;

    private void WatchTrial()
    {
        _services.License.Changed += () => Dispatcher.UIThread.Post(UpdateTrialStatus);
        UpdateTrialStatus();
    }

    /// <summary>
    /// With no trial, the status hides and the timer stops. During a trial, the text counts the
    /// days left, or says the trial ended when no count is given. The timer is created once and
    /// started, so the figure refreshes every 30 minutes.
    /// </summary>
    private void UpdateTrialStatus()
    {
        var license = _services.License;
        var current = license.Current;

        ShowTrialStatus = current.IsTrial;
        if (!current.IsTrial)
        {
            _trialTimer?.Stop();
            return;
        }

        TrialStatusText = license.TrialDaysLeft is { } days
            ? TrialText.DaysLeft(days)
            : Loc.Get("trial_status_ended");
        TrialStatusTip = Loc.F("trial_status_tip", TrialText.EndDate(current.Payload.ExpiresAt));

        // The timer is created once and then reused.
        _trialTimer ??= new DispatcherTimer(TrialStatusInterval, DispatcherPriority.Background,
            (_, _) => UpdateTrialStatus());
        _trialTimer.Start();
    }

    [RelayCommand]
    private Task OpenLicenseAsync() => OpenSettingsAsync(SettingsTab.License);

    /// <summary>
    /// One-time notice when a downloaded license starts its trial, then a
    /// quieter repeating reminder in the final week. Failures show in the status bar.
    /// </summary>
    private async Task ShowTrialNoticesAsync()
    {
        var license = _services.License;
        try
        {
            var current = license.Current;
            // Only an active trial gets a notice. The first-time notice takes precedence over the
            // reminder, so at most one dialog appears per launch.
            if (!current.IsActiveTrial) return;
            var expires = current.Payload.ExpiresAt;

            if (license.IsTrialNoticePending)
            {
                var answer = await Dialogs.ChooseAsync(
                    Loc.Get("trial_notice_title"),
                    Loc.F("trial_notice_text", TrialText.EndDate(expires)),
                    defaultIndex: 0,
                    labels: [Loc.Get("trial_notice_continue"), Loc.Get("trial_see_plans")]);
                // Acknowledged whatever the answer, so this notice appears only once.
                license.AcknowledgeTrialNotice();
                if (answer == 1) Browser.Open(license.Client.PricingPageUrl);
            }
            else if (license.IsTrialReminderDue() && license.TrialDaysLeft is { } days)
            {
                // Marked before the dialog, so closing it without choosing still counts as shown.
                license.MarkTrialReminderShown();
                var answer = await Dialogs.ChooseAsync(
                    Loc.Get("trial_reminder_title"),
                    TrialText.Reminder(days, expires),
                    defaultIndex: 1,
                    labels: [Loc.Get("license_subscribe"), Loc.Get("trial_later")]);
                if (answer == 0) Browser.Open(license.Client.PricingPageUrl);
            }
        }
        catch (Exception ex)
        {
            StatusText = Loc.F("common_error", ex.GetBaseException().Message);
        }
    }
}
