/*
 * Code-behind closes the window from its button, runs the VersionsViewModel refresh once opened,
 * and cancels that view model after closing.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using S3FastBrowser.App.ViewModels;

namespace S3FastBrowser.App.Views;

public partial class VersionsDialog : Window
{
    public VersionsDialog()
    {
        InitializeComponent();
        CloseButton.Click += (_, _) => Close();
        // DataContext is read when the window opens, and any other context type skips the refresh.
        Opened += (_, _) => (DataContext as VersionsViewModel)?.RefreshCommand.Execute(null);
        Closed += (_, _) => (DataContext as VersionsViewModel)?.Cancel();
    }
}
