using Avalonia.Controls;

namespace S3FastBrowser.App.Views;

/// <summary>Navigation and file commands of the explorer.</summary>
public partial class ToolbarPanel : UserControl
{
    public ToolbarPanel() => InitializeComponent();
}
