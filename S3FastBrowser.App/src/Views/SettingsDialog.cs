using Avalonia.Controls;
using S3FastBrowser.App.Localization;
using S3FastBrowser.App.Services;
using S3FastBrowser.App.ViewModels;

namespace S3FastBrowser.App.Views;

/// <summary>
/// Settings as a form: General, License and Copilot tabs with labelled
/// fields and explanatory notes.
/// </summary>
public partial class SettingsDialog : Window
{
    public SettingsDialog()
    {
        InitializeComponent();

        // Closing with null tells the caller nothing was saved.
        CancelButton.Click += (_, _) => Close(null);
        SaveButton.Click += (_, _) =>
        {
            if (DataContext is not SettingsDialogViewModel vm) return;
            vm.Error = vm.Validate() ?? "";
            // Close only on an empty error, so Save keeps the dialog open while validation fails.
            // The error text is stored first, so the form shows it; null from Validate becomes "".
            if (vm.Error.Length == 0) Close(vm.Build());
        };
        // Closing the dialog also stops a running Copilot connection test.
        Closed += (_, _) =>
            (DataContext as SettingsDialogViewModel)?.CancelCopilotTest();
    }

    /// <summary>Opens the dialog already on <paramref name="tab"/>.</summary>
    public void ShowTab(SettingsTab tab)
    {
        // Any tab other than License or Copilot opens General.
        Tabs.SelectedItem = tab switch
        {
            SettingsTab.License => LicenseTab,
            SettingsTab.Copilot => CopilotTab,
            _ => GeneralTab,
        };
    }
}
