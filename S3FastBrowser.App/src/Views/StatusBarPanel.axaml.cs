using Avalonia.Controls;

namespace S3FastBrowser.App.Views;

/// <summary>Status, selection, busy state with cancel, trial notice and version.</summary>
public partial class StatusBarPanel : UserControl
{
    public StatusBarPanel() => InitializeComponent();
}
