using Avalonia;
using Avalonia.Headless;
using S3FastBrowser.Tests.App;

[assembly: AvaloniaTestApplication(typeof(TestApp))]

namespace S3FastBrowser.Tests.App;

/// <summary>The program's own App (its resources and styles) on Avalonia's headless platform.</summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() =>
        AppBuilder.Configure<S3FastBrowser.App.App>().UseHeadless(new AvaloniaHeadlessPlatformOptions());
}
