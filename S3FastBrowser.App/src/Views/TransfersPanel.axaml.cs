using Avalonia.Controls;

namespace S3FastBrowser.App.Views;

/// <summary>The transfer queue; its progress and action cells come from the main window's cell templates.</summary>
public partial class TransfersPanel : UserControl
{
    public TransfersPanel() => InitializeComponent();
}
