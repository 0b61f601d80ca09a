using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.VisualTree;
using S3FastBrowser.App.ViewModels;

namespace S3FastBrowser.App.Views;

/// <summary>The drive tree and the connection commands. A selection dragged from the file list drops onto a folder (Shift moves).</summary>
public partial class ConnPanel : UserControl
{
    public ConnPanel()
    {
        InitializeComponent();
        // Only drags from the file list (carrying the marker) over a tree item are accepted, so
        // files from the OS are refused here. Shift gives Move, anything else Copy.
        Tree.AddHandler(DragDrop.DragOverEvent, (_, e) =>
            e.DragEffects = e.DataTransfer.Contains(FileListPanel.InternalDrag) && Node(e) != null
                ? (e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? DragDropEffects.Move : DragDropEffects.Copy)
                : DragDropEffects.None);
        Tree.AddHandler(DragDrop.DropEvent, async (_, e) =>
        {
            // The drag-over checks are repeated because the drop event is handled on its own.
            if (DataContext is MainWindowViewModel vm && e.DataTransfer.Contains(FileListPanel.InternalDrag) && Node(e) is { } node)
                await vm.DropOnTreeNodeAsync(node, move: e.KeyModifiers.HasFlag(KeyModifiers.Shift));
        });
    }

    /// <summary>
    /// The event source can be any visual inside the row, so the search walks up to the
    /// TreeViewItem.
    /// </summary>
    private static TreeNodeViewModel? Node(DragEventArgs e) =>
        (e.Source as Avalonia.Visual)?.FindAncestorOfType<TreeViewItem>(includeSelf: true)?.DataContext as TreeNodeViewModel;
}
