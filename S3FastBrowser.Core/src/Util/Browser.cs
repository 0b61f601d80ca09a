using System.ComponentModel;
using System.Diagnostics;

namespace S3FastBrowser.Core.Util;

public static class Browser
{
    /// <summary>Opens a URL with the operating system's handler (the default browser).</summary>
    public static void Open(string url)
    {
        try
        {
            var start = OperatingSystem.IsLinux()
                ? new ProcessStartInfo("xdg-open") { ArgumentList = { url }, UseShellExecute = false }
                : new ProcessStartInfo(url) { UseShellExecute = true };
            Process.Start(start)?.Dispose();
        }
        catch (Win32Exception)
        {
            // No handler is installed; there is nothing to open the URL with.
        }
    }
}
