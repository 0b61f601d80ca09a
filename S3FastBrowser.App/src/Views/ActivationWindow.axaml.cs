using Avalonia.Controls;
using Avalonia.Interactivity;
using S3FastBrowser.App.ViewModels;

namespace S3FastBrowser.App.Views;

/// <summary>
/// "Activation &amp; subscription" window. Closes itself shortly after
/// the licence has been activated.
/// </summary>
public partial class ActivationWindow : Window
{
    public ActivationWindow()
    {
        InitializeComponent();
        QuitButton.Click += (_, _) => Close();
    }

    /// <summary>
    /// A handler is added each time a LicenseViewModel becomes the DataContext; earlier view models
    /// keep theirs.
    /// </summary>
    protected override void OnDataContextChanged(System.EventArgs e)
    {
        base.OnDataContextChanged(e);
        // When activation succeeds, wait a moment, then close.
        if (DataContext is LicenseViewModel vm)
        {
            vm.Activated += async () =>
            {
                // The short pause leaves the success state visible in the embedded licence panel
                // before the window disappears.
                await System.Threading.Tasks.Task.Delay(700);
                Close();
            };
        }
    }
}
