using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Models;

namespace S3FastBrowser.App.ViewModels;

/// <summary>
/// A node of the drive tree: a drive, a container or a folder. Its child folders are listed the
/// first time it is expanded; until then it holds one placeholder child so the tree shows an arrow.
/// </summary>
public sealed partial class TreeNodeViewModel : ObservableObject
{
    private bool _loaded;
    private int _generation;

    [ObservableProperty] private string _title;
    [ObservableProperty] private bool _isExpanded;

    public TreeNodeViewModel(DriveViewModel drive, StoragePath path, TreeNodeKind kind)
    {
        Drive = drive;
        Path = path;
        Kind = kind;
        _title = kind switch
        {
            TreeNodeKind.Drive => drive.Name,
            TreeNodeKind.Placeholder => Loc.Get("common_loading"),
            _ => path.Name,
        };
        if (kind != TreeNodeKind.Placeholder)
            Children.Add(Placeholder());
    }

    public DriveViewModel Drive { get; }
    public StoragePath Path { get; }
    public TreeNodeKind Kind { get; }

    /// <summary>The placeholder only stands in for children that are not loaded yet.</summary>
    public bool IsNavigable => Kind != TreeNodeKind.Placeholder;

    public ObservableCollection<TreeNodeViewModel> Children { get; } = new();

    public string IconKey => Kind switch
    {
        TreeNodeKind.Drive => Drive.IconKey,
        TreeNodeKind.Container => Drive.ContainerIconKey,
        TreeNodeKind.Folder => "Folder",
        _ => string.Empty,
    };

    public string BrushKey => Kind switch
    {
        TreeNodeKind.Drive => Drive.BrushKey,
        TreeNodeKind.Container => Drive.ContainerBrushKey,
        TreeNodeKind.Folder => "Folder",
        _ => string.Empty,
    };

    partial void OnIsExpandedChanged(bool value)
    {
        if (value && !_loaded) _ = LoadChildrenAsync();
    }

    /// <summary>Drops the cached children; an expanded node lists them again at once.</summary>
    public void Invalidate()
    {
        if (Kind == TreeNodeKind.Placeholder) return;
        _loaded = false;
        _generation++;
        Children.Clear();
        Children.Add(Placeholder());
        if (IsExpanded) _ = LoadChildrenAsync();
    }

    private TreeNodeViewModel Placeholder() => new(Drive, Path, TreeNodeKind.Placeholder);

    private async Task LoadChildrenAsync()
    {
        _loaded = true;
        var generation = ++_generation;
        List<StorageItem> folders;
        try
        {
            // Providers may block before their first await, so the listing runs off the UI thread.
            folders = await Task.Run(async () =>
            {
                var result = new List<StorageItem>();
                await foreach (var page in Drive.Provider.ListAsync(Path, CancellationToken.None).ConfigureAwait(false))
                    result.AddRange(page.Where(i => i.IsDirectory));
                return result;
            });
        }
        catch (Exception ex)
        {
            if (generation != _generation) return;
            // The placeholder stays and tells why nothing is listed; collapsing and expanding retries.
            _loaded = false;
            if (Children.Count == 1 && Children[0].Kind == TreeNodeKind.Placeholder)
                Children[0].Title = Loc.F("common_error", ex.GetBaseException().Message);
            return;
        }
        // A newer load or an Invalidate has taken over meanwhile.
        if (generation != _generation) return;

        Children.Clear();
        foreach (var item in folders.OrderBy(i => i.Name, StringComparer.CurrentCultureIgnoreCase))
            Children.Add(item.Type == StorageItemType.Container
                ? new TreeNodeViewModel(Drive, item.Path, TreeNodeKind.Container) { Title = item.Name }
                : new TreeNodeViewModel(Drive, item.Path.AsDirectory(), TreeNodeKind.Folder));
    }
}
