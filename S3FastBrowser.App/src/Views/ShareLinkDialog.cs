/*
 * Avalonia window that closes from its button and, once opened, runs the generate command of its
 * ShareLinkViewModel data context.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using S3FastBrowser.App.ViewModels;

namespace S3FastBrowser.App.Views;

public partial class ShareLinkDialog : Window
{
    public ShareLinkDialog()
    {
        InitializeComponent();

        CloseButton.Click += (_, _) => Close();
        // Waiting for Opened lets DataContext be assigned after construction; any other context
        // type makes this a no-op.
        Opened += (_, _) =>
        {
            (DataContext as ShareLinkViewModel)?.GenerateCommand.Execute(null);
        };
    }
}
