using Avalonia.Controls;

namespace S3FastBrowser.App.Views;

// Licence panel: paste the key, see status + feature matrix, renew /
// subscribe / recover. Pure view — all state and work live in the view model.
public partial class LicensePanel : UserControl
{
    /// <summary>
    /// Code-behind only loads the XAML; bindings resolve against LicenseViewModel via x:DataType.
    /// </summary>
    public LicensePanel()
    {
        InitializeComponent();
    }
}
