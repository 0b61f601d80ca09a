using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using S3FastBrowser.App.Services;
using S3FastBrowser.App.ViewModels;
using S3FastBrowser.Tests.App;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace S3FastBrowser.Tests;

/// <summary>
/// Keeps every test's settings, connections and licence files in a temporary folder; the setup and
/// waits the tests share.
/// </summary>
internal static class TestEnvironment
{
    [ModuleInitializer]
    internal static void Init()
    {
        if (string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("S3FB_DATA_DIR")))
            Environment.SetEnvironmentVariable("S3FB_DATA_DIR", Path.Combine(Path.GetTempPath(), "s3fb-tests-" + Guid.NewGuid().ToString("N")));
    }

    /// <summary>Points the program's data folder (settings, connections, licence, queue) at a new empty folder.</summary>
    public static string FreshDataDir()
    {
        var dir = NewFolder();
        Environment.SetEnvironmentVariable("S3FB_DATA_DIR", dir);
        return dir;
    }

    /// <summary>A new empty folder under the temp directory.</summary>
    public static string NewFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "s3fb-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>The main window's view model over <paramref name="services"/> with scripted dialogs, initialised as the program does.</summary>
    public static async Task<(MainWindowViewModel Vm, FakeDialogs Dialogs)> OpenWindowAsync(AppServices services)
    {
        var dialogs = new FakeDialogs();
        var vm = new MainWindowViewModel(services) { Dialogs = dialogs };
        await vm.InitializeAsync();
        return (vm, dialogs);
    }

    /// <summary>A 127.0.0.1 port nothing listens on (free a moment ago).</summary>
    public static int FreePort()
    {
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    /// <summary>Waits until <paramref name="done"/> holds; fails the test after a minute, with <paramref name="failure"/>'s text when given.</summary>
    public static async Task Until(Func<bool> done, Func<string>? failure = null)
    {
        for (var deadline = DateTime.UtcNow.AddSeconds(60); !done(); await Task.Delay(20))
            if (DateTime.UtcNow > deadline) Assert.Fail(failure?.Invoke() ?? "timed out");
    }
}
