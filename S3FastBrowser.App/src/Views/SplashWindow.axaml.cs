/*
 * Splash window that shows the assembly version and a status line which callers update through
 * SetStatus.
 */
using Avalonia.Controls;
using S3FastBrowser.App.Localization;

namespace S3FastBrowser.App.Views;

public partial class SplashWindow : Window
{
    public SplashWindow()
    {
        InitializeComponent();

        VersionText.Text = "v" + (typeof(SplashWindow).Assembly.GetName().Version?.ToString(3) ?? "1.0.0");
    }

    public void SetStatus(string text) => StatusText.Text = text;
}
