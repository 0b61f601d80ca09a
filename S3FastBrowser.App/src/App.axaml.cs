using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Styling;
using Avalonia.Threading;
using S3FastBrowser.App.Services;
using S3FastBrowser.App.ViewModels;
using S3FastBrowser.App.Views;
using S3FastBrowser.Core.Licensing;
using S3FastBrowser.Core.Localization;

namespace S3FastBrowser.App;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    /// <summary>"Light" and "Dark" force that variant; anything else follows the system.</summary>
    public static void ApplyTheme(string theme)
    {
        if (Current is null) return;
        Current.RequestedThemeVariant = theme switch
        {
            "Light" => ThemeVariant.Light,
            "Dark" => ThemeVariant.Dark,
            _ => ThemeVariant.Default,
        };
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            // The splash and activation windows come and go before the main window exists.
            desktop.ShutdownMode = ShutdownMode.OnExplicitShutdown;
            Dispatcher.UIThread.Post(async () =>
            {
                try { await StartAsync(desktop); }
                catch (Exception ex)
                {
                    Program.LogCrash(ex);
                    desktop.Shutdown(1);
                }
            });
        }
        base.OnFrameworkInitializationCompleted();
    }

    private static async Task StartAsync(IClassicDesktopStyleApplicationLifetime desktop)
    {
        var splash = new SplashWindow();
        splash.Show();
        // Lets the splash paint before the services load.
        await Task.Delay(50);

        var services = new AppServices();
        Loc.SetLanguage(services.Settings.Language);
        ApplyTheme(services.Settings.Theme);

        splash.SetStatus(Loc.Get("license_checking"));
        if (!services.License.Current.IsValid)
            splash.Close();
        if (!await PassLicenseGateAsync(services.License))
        {
            desktop.Shutdown(0);
            return;
        }

        var refresh = new CancellationTokenSource();
        desktop.Exit += (_, _) => refresh.Cancel();
        _ = services.License.RunPeriodicRefreshAsync(TimeSpan.FromHours(1), refresh.Token);

        var vm = new MainWindowViewModel(services);
        var window = new MainWindow(vm);
        window.Opened += async (_, _) =>
        {
            vm.Dialogs = new DialogService(window);
            if (splash.IsVisible) splash.Close();
            await vm.InitializeAsync();
        };
        window.Closing += (_, _) => vm.OnClosing();
        vm.ExitRequested += () => Dispatcher.UIThread.Post(window.Close);

        desktop.MainWindow = window;
        desktop.ShutdownMode = ShutdownMode.OnMainWindowClose;
        window.Show();
    }

    /// <summary>
    /// The licence gate. With a valid licence it returns true at once; otherwise it shows the
    /// activation window until that closes (after activation, or by Quit) and returns whether the
    /// licence is valid then. <paramref name="shown"/> lets a caller reach the window it shows.
    /// </summary>
    public static async Task<bool> PassLicenseGateAsync(LicenseManager license, Action<ActivationWindow>? shown = null)
    {
        if (license.Current.IsValid)
            return true;

        using var vm = new LicenseViewModel(license);
        var window = new ActivationWindow { DataContext = vm };
        var closed = new TaskCompletionSource();
        window.Closed += (_, _) => closed.TrySetResult();
        window.Show();
        shown?.Invoke(window);
        await closed.Task;

        return license.Current.IsValid;
    }
}
