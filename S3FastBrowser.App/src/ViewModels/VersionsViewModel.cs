using System.Collections.ObjectModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using S3FastBrowser.App.Services;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Providers;

namespace S3FastBrowser.App.ViewModels;

/// <summary>One row of the versions list.</summary>
public sealed class VersionRow(ObjectVersion version)
{
    public ObjectVersion Version { get; } = version;
    /// <summary>
    /// A fixed format and the invariant culture make the timestamp read the same in every locale. A
    /// version without a date shows blank.
    /// </summary>
    public string LastModifiedUtc { get; } =
        version.LastModified?.UtcDateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) ?? string.Empty;
    public string Kind { get; } = KindText(version);
    /// <summary>
    /// A delete marker has no content, so its size column stays blank.
    /// </summary>
    public string Size { get; } = version.IsDeleteMarker ? string.Empty : Format.Bytes(version.Size);
    public string StorageClass { get; } = version.StorageClass ?? string.Empty;
    public string Id { get; } = version.Id;

    private static string KindText(ObjectVersion v)
    {
        var kind = Loc.Get(v.IsDeleteMarker ? "ver_kind_delete_marker"
            : v.Kind == ObjectVersionKind.Snapshot ? "ver_kind_snapshot" : "ver_kind_version");
        // The latest version wraps its kind text rather than getting a separate column.
        return v.IsLatest ? Loc.F("ver_latest", kind) : kind;
    }
}

/// <summary>
/// The versions (S3) or snapshots (Azure) of one object: lists them, downloads one to a local file,
/// restores one over the current object, and takes a new snapshot where the provider can.
/// </summary>
public sealed partial class VersionsViewModel : ObservableObject
{
    private readonly FileItemViewModel _item;
    private readonly IDialogService _dialogs;
    private readonly Func<Task> _refreshListing;
    /// <summary>
    /// Set only while RunAsync runs an operation. When idle it is null and Cancel does nothing.
    /// </summary>
    private CancellationTokenSource? _cts;

    public VersionsViewModel(FileItemViewModel item, IDialogService dialogs, Func<Task> refreshListing)
    {
        _item = item;
        _dialogs = dialogs;
        _refreshListing = refreshListing;
    }

    private IStorageProvider Provider => _item.Drive.Provider;

    public string Title => _item.Name;
    public string Hint => Loc.F("ver_hint", _item.Drive.Name + " · " + Provider.FormatPath(_item.Item.Path));
    public bool CanSnapshot => Provider.SupportsSnapshots;

    public ObservableCollection<VersionRow> Versions { get; } = new();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(DownloadCommand), nameof(RestoreCommand))]
    private VersionRow? _selected;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RefreshCommand), nameof(DownloadCommand), nameof(RestoreCommand), nameof(SnapshotCommand))]
    private bool _isBusy;

    [ObservableProperty] private double _batchProgress;
    [ObservableProperty] private string _status = string.Empty;
    [ObservableProperty] private bool _isError;

    /// <summary>Stops whatever is running, e.g. when the dialog closes.</summary>
    public void Cancel() => _cts?.Cancel();

    private bool CanRefresh => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanRefresh))]
    private Task RefreshAsync() => RunAsync(async ct =>
    {
        await LoadAsync(ct);
        Status = Versions.Count == 0 ? Loc.Get("ver_none") : Loc.F("ver_count", Versions.Count);
    });

    /// <summary>
    /// A delete marker has nothing to download. The attributes above re-query this whenever
    /// Selected or IsBusy changes.
    /// </summary>
    private bool CanDownload => !IsBusy && Selected is { Version.IsDeleteMarker: false };

    [RelayCommand(CanExecute = nameof(CanDownload))]
    private async Task DownloadAsync()
    {
        // The row is captured here so a selection change during the download does not change what
        // is saved.
        if (Selected is not { } row) return;
        var target = await _dialogs.PickSaveFileAsync(Loc.Get("ver_download"), _item.Name);
        // Null means the save picker was dismissed, and nothing runs.
        if (target == null) return;
        await RunAsync(async ct =>
        {
            try
            {
                // The copy loop runs off the UI thread, so each progress update is posted back
                // through the dispatcher.
                await Task.Run(async () =>
                {
                    await using var source = await Provider.OpenVersionReadAsync(_item.Item.Path, row.Version, ct);
                    await using var file = File.Create(target);
                    var buffer = new byte[1024 * 1024];
                    long total = 0;
                    int read;
                    while ((read = await source.ReadAsync(buffer, ct)) > 0)
                    {
                        await file.WriteAsync(buffer.AsMemory(0, read), ct);
                        total += read;
                        // Each post gets its own copy of the running total, so it shows the count
                        // at that moment and not a later one.
                        var copied = total;
                        Avalonia.Threading.Dispatcher.UIThread.Post(() =>
                            BatchProgress = row.Version.Size > 0 ? copied * 100.0 / row.Version.Size : 100);
                    }
                }, ct);
            }
            catch
            {
                // A download that did not finish leaves no partial file behind.
                try { File.Delete(target); } catch { /* best effort */ }
                // Rethrown so RunAsync reports either a cancel or an error status.
                throw;
            }
            Status = Loc.F("ver_downloaded", target);
        });
    }

    private bool CanRestore => !IsBusy && Selected != null;

    [RelayCommand(CanExecute = nameof(CanRestore))]
    private async Task RestoreAsync()
    {
        if (Selected is not { } row) return;
        if (!await _dialogs.ConfirmAsync(Loc.Get("ver_restore"), Loc.F("ver_restore_confirm", _item.Name, row.LastModifiedUtc), Loc.Get("ver_restore")))
            return;
        await RunAsync(async ct =>
        {
            // Order matters: restore, reload the list so the restored copy appears, then refresh
            // the file listing behind the dialog.
            await Task.Run(() => Provider.RestoreVersionAsync(_item.Item.Path, row.Version, ct), ct);
            await LoadAsync(ct);
            Status = Loc.Get("ver_restored");
            await _refreshListing();
        });
    }

    private bool CanTakeSnapshot => !IsBusy && CanSnapshot;

    [RelayCommand(CanExecute = nameof(CanTakeSnapshot))]
    private Task SnapshotAsync() => RunAsync(async ct =>
    {
        await Task.Run(() => Provider.CreateSnapshotAsync(_item.Item.Path, ct), ct);
        await LoadAsync(ct);
        Status = Loc.Get("ver_snapshot_created");
    });

    private async Task LoadAsync(CancellationToken ct)
    {
        // Newest first. With the default comparer a missing date sorts lowest, so undated versions
        // go last.
        var versions = await Task.Run(() => Provider.ListVersionsAsync(_item.Item.Path, ct), ct);
        Versions.Clear();
        foreach (var v in versions.OrderByDescending(v => v.LastModified))
            Versions.Add(new VersionRow(v));
    }

    /// <summary>Runs one operation at a time with the busy flag, progress and status around it.</summary>
    private async Task RunAsync(Func<CancellationToken, Task> operation)
    {
        // A second operation started while one runs is dropped, not queued.
        if (IsBusy) return;
        using var cts = new CancellationTokenSource();
        // Published so Cancel can reach it. It is cleared in finally before the using block
        // disposes it.
        _cts = cts;
        IsBusy = true;
        IsError = false;
        BatchProgress = 0;
        Status = Loc.Get("common_loading");
        try
        {
            await operation(cts.Token);
        }
        catch (OperationCanceledException)
        {
            // Cancelling is not an error, so IsError stays false.
            Status = Loc.Get("status_canceled");
        }
        catch (Exception ex)
        {
            IsError = true;
            // GetBaseException reports the innermost exception's message instead of a wrapper's.
            Status = Loc.F("common_error", ex.GetBaseException().Message);
        }
        finally
        {
            _cts = null;
            IsBusy = false;
        }
    }
}
