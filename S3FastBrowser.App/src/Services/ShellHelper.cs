using S3FastBrowser.Core.Util;

namespace S3FastBrowser.App.Services;

/// <summary>Hands a file, folder or URL to the operating system's default handler.</summary>
public static class ShellHelper
{
    public static void Open(string pathOrUrl) => Browser.Open(pathOrUrl);
}
