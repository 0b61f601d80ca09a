/*
 * Closes with a profile built by the view model when Save passes validation, or with null on
 * Cancel; a failed check keeps the window open.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using S3FastBrowser.App.ViewModels;

namespace S3FastBrowser.App.Views;

public partial class ConnectionDialog : Window
{
    public ConnectionDialog()
    {
        InitializeComponent();
        CancelButton.Click += (_, _) => Close(null);
        SaveButton.Click += (_, _) =>
        {
            if (DataContext is not ConnectionDialogViewModel vm) return;
            var err = vm.Validate();
            // Reports the error through the test result fields, marked as failed.
            if (err is not null) { vm.TestOk = false; vm.TestResult = err; return; }
            Close(vm.BuildProfile());
        };
        Opened += (_, _) => NameBox.Focus();
    }
}
