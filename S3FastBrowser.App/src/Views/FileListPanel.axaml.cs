using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using S3FastBrowser.App.ViewModels;

namespace S3FastBrowser.App.Views;

/// <summary>The listing of the current folder: selection, double-click, drag out to the shell and drops from it.</summary>
public partial class FileListPanel : UserControl
{
    /// <summary>Marks a drag that starts in this list, so a drop on the tree knows the selection is meant.</summary>
    internal static readonly DataFormat<string> InternalDrag = DataFormat.CreateStringApplicationFormat("s3fb-selection");

    private Point? _pressedAt;

    public FileListPanel()
    {
        InitializeComponent();
        DataContextChanged += (_, _) =>
        {
            // Column 6 is visible only in search mode. The index is fixed, so reordering the
            // columns moves this binding to another column.
            if (Vm is { } vm) Grid.Columns[6].Bind(DataGridColumn.IsVisibleProperty, new Binding(nameof(vm.IsSearchMode)) { Source = vm });
        };
        Grid.SelectionChanged += (_, _) => Vm?.SetSelection(Grid.SelectedItems.OfType<FileItemViewModel>().ToList());
        Grid.DoubleTapped += async (_, e) =>
        {
            if (Vm is { } vm && RowItem(e.Source) is { } item) await vm.OpenItemAsync(item);
        };
        // Tunnel with handledEventsToo sees the press even after the grid handles it for
        // selection. Only a left press on a row arms a drag.
        Grid.AddHandler(PointerPressedEvent, (_, e) =>
            _pressedAt = e.GetCurrentPoint(Grid).Properties.IsLeftButtonPressed && RowItem(e.Source) != null ? e.GetPosition(Grid) : null,
            RoutingStrategies.Tunnel, handledEventsToo: true);
        Grid.AddHandler(PointerReleasedEvent, (_, _) => _pressedAt = null, RoutingStrategies.Tunnel, handledEventsToo: true);
        Grid.AddHandler(PointerMovedEvent, OnPointerMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Only files from outside are accepted. A drag from this list carries the marker and is
        // refused, so dropping the selection back onto the list does nothing.
        Grid.AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = e.DataTransfer.Contains(DataFormat.File) && !e.DataTransfer.Contains(InternalDrag) ? DragDropEffects.Copy : DragDropEffects.None);
        Grid.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            if (Vm is not { } vm || e.DataTransfer.Contains(InternalDrag) || e.DataTransfer.TryGetFiles() is not { } files) return;
            // Dropped items without a local path are skipped.
            var paths = files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
            if (paths.Count > 0) await vm.CopyLocalPathsHereAsync(paths);
        });
    }

    private MainWindowViewModel? Vm => DataContext as MainWindowViewModel;

    private static FileItemViewModel? RowItem(object? source) =>
        (source as Visual)?.FindAncestorOfType<DataGridRow>(includeSelf: true)?.DataContext as FileItemViewModel;

    // Drag out: the selection goes to the shell as files (staged first from a cloud drive) and to the tree as a marker.
    private async void OnPointerMoved(object? sender, PointerEventArgs e)
    {
        if (_pressedAt is not { } start || Vm is not { } vm || TopLevel.GetTopLevel(this) is not { } top) return;
        var delta = e.GetPosition(Grid) - start;
        // Threshold of 6 px summed over both axes: moving 4 right and 3 down (7) starts a drag.
        if (Math.Abs(delta.X) + Math.Abs(delta.Y) < 6) return;
        // Cleared before any await so further moves cannot start a second drag.
        _pressedAt = null;

        var items = vm.Selection.ToList();
        if (items.Count == 0) return;
        var data = new DataTransfer();
        // The marker goes in first, so the tree can take the drag even when no files were added.
        data.Add(DataTransferItem.Create(InternalDrag, "1"));
        try
        {
            // When the selection is too large, no files are added but the drag still starts with
            // the marker alone.
            if (!vm.CanDragOut(items)) vm.ReportDragOutTooLarge();
            else foreach (var item in items)
            {
                var path = vm.StageForDragOut(item);
                // Folders and files are resolved through different calls. A path that cannot be
                // resolved is left out.
                var storage = Directory.Exists(path)
                    ? (IStorageItem?)await top.StorageProvider.TryGetFolderFromPathAsync(path)
                    : await top.StorageProvider.TryGetFileFromPathAsync(path);
                if (storage != null) data.Add(DataTransferItem.CreateFile(storage));
            }
        }
        catch (Exception ex)
        {
            // On failure the message is shown and no drag starts.
            vm.StatusText = ex.Message;
            return;
        }
        await DragDrop.DoDragDropAsync(e, data, DragDropEffects.Copy | DragDropEffects.Move);
    }
}
