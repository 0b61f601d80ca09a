using Avalonia.Controls;

namespace S3FastBrowser.App.Views;

/// <summary>Right pane: the preview of the selected file and the settings, licence and about entry points.</summary>
public partial class GlobalSettingsPanel : UserControl
{
    public GlobalSettingsPanel() => InitializeComponent();
}
