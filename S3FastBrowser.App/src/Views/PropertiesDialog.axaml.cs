/*
 * Loads the window's markup, then closes the window when its close button is clicked.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;

namespace S3FastBrowser.App.Views;

public partial class PropertiesDialog : Window
{
    public PropertiesDialog()
    {
        InitializeComponent();
        // Subscribing only after InitializeComponent matters, because that call assigns the
        // CloseButton field from markup.
        CloseButton.Click += (_, _) => Close();
    }
}
