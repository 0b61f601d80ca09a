using System.Diagnostics;

namespace S3FastBrowser.App.Services;

/// <summary>Hands a file, folder or URL to the operating system's default handler.</summary>
public static class ShellHelper
{
    public static void Open(string pathOrUrl)
    {
        if (OperatingSystem.IsWindows())
            Process.Start(new ProcessStartInfo(pathOrUrl) { UseShellExecute = true });
        else
            Process.Start(new ProcessStartInfo(OperatingSystem.IsMacOS() ? "open" : "xdg-open") { ArgumentList = { pathOrUrl }, UseShellExecute = false });
    }
}
