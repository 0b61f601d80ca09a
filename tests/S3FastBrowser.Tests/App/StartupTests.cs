/*
 * Checks startup: without a licence the gate shows the activation window and Quit makes it return
 * false, while a main window built directly over the services still lists the local roots. Each
 * test starts from a fresh data folder.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using S3FastBrowser.App.Services;
using S3FastBrowser.App.ViewModels;
using S3FastBrowser.App.Views;

namespace S3FastBrowser.Tests.App;

public class StartupTests
{
    [AvaloniaFact]
    public async Task Without_a_licence_the_gate_shows_activation_and_quit_keeps_the_main_window_shut()
    {
        TestEnvironment.FreshDataDir();
        var services = new AppServices();
        ActivationWindow? shown = null;

        // The callback captures the activation window; the gate's task completes only after that
        // window is dismissed.
        var gate = S3FastBrowser.App.App.PassLicenseGateAsync(services.License, w => shown = w);

        Assert.NotNull(shown);
        Assert.IsType<LicenseViewModel>(shown!.DataContext);
        Assert.True(shown.IsVisible);
        shown.FindControl<Button>("QuitButton")!.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        Assert.False(await gate);
        Assert.False(services.License.Current.IsValid);
    }

    [AvaloniaFact]
    public async Task Main_window_over_the_services_lists_the_local_roots()
    {
        TestEnvironment.FreshDataDir();
        var services = new AppServices();
        Assert.False(services.License.Current.IsValid);   // tests begin behind the gate
        var vm = new MainWindowViewModel(services) { Dialogs = new FakeDialogs() };
        var window = new MainWindow(vm);
        window.Show();

        await vm.InitializeAsync();

        Assert.NotEmpty(vm.Items);
        // At the top level every listed item must be a container, such as a drive or folder root.
        Assert.All(vm.Items, i => Assert.True(i.Item.Path.IsContainer));
        window.Close();
    }
}
