using Avalonia.Controls;

namespace S3FastBrowser.App.Views;

/// <summary>The open pages: the explorer and one row per query tab.</summary>
public partial class PageRowsPanel : UserControl
{
    public PageRowsPanel() => InitializeComponent();
}
