using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using S3FastBrowser.Core.Config;
using S3FastBrowser.Core.Updates;

namespace S3FastBrowser.App.Services;

/// <summary>
/// Thin app wrapper around the shared <see cref="UpdateChecker"/>: feed
/// resolution (user setting, else the URL baked in at build time), and the
/// OS-specific "run the installer" hand-off once an asset is downloaded.
/// </summary>
public sealed class UpdateService
{
    private static readonly Lazy<HttpClient> Http = new(() =>
    {
        // Identify the client by version; the long timeout covers large installer downloads.
        var c = new HttpClient { Timeout = TimeSpan.FromMinutes(30) };
        c.DefaultRequestHeaders.UserAgent.ParseAdd("S3FastBrowser/" + UpdateChecker.CurrentVersion.ToString(3));
        return c;
    });

    // Baked into the assembly metadata at build time — absent when no feed is
    // configured for the build, which disables updates unless the user sets one.
    private static readonly string? BuiltInFeed =
        typeof(UpdateService).Assembly.GetCustomAttributes<System.Reflection.AssemblyMetadataAttribute>()
            .FirstOrDefault(a => a.Key == "UpdateFeedUrl")?.Value;

    private readonly AppServices _services;
    public UpdateService(AppServices services) { _services = services; }

    /// <summary>User override wins; otherwise the feed baked into this build.</summary>
    public Uri? Feed
    {
        get
        {
            var raw = string.IsNullOrWhiteSpace(_services.Settings.UpdateFeedUrl) ? BuiltInFeed : _services.Settings.UpdateFeedUrl;
            return Uri.TryCreate(raw, UriKind.Absolute, out var u) && u.Scheme == Uri.UriSchemeHttps ? u : null;
        }
    }

    public static Version Current => UpdateChecker.CurrentVersion;

    /// <summary>
    /// The Inno Setup installer leaves its uninstaller next to the executable.
    /// </summary>
    private static bool InstalledWithInnoSetup =>
        File.Exists(Path.Combine(AppContext.BaseDirectory, "unins000.exe"));

    private static bool InstalledWithMsi =>
        !InstalledWithInnoSetup &&
        (IsUnder(Environment.SpecialFolder.ProgramFiles) || IsUnder(Environment.SpecialFolder.ProgramFilesX86));

    private static string? AppImagePath => Environment.GetEnvironmentVariable("APPIMAGE");

    /// <summary>Checks the feed; null means "no update" (or no feed).</summary>
    public async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        if (Feed is not { } feed) return null;
        IReadOnlyList<string> kinds = OperatingSystem.IsWindows() && !InstalledWithInnoSetup && !InstalledWithMsi
            ? Array.Empty<string>()
            : UpdateChecker.PlatformKinds(InstalledWithInnoSetup, AppImagePath is not null);
        return await new UpdateChecker(Http.Value).CheckAsync(feed, Current, kinds, ct).ConfigureAwait(false);
    }

    /// <summary>Downloads into the temp directory (so a crashed install attempt doesn't leave a stray file in the app dir).</summary>
    public async Task<string> DownloadAsync(UpdateInfo info, IProgress<double>? progress, CancellationToken ct = default)
    {
        var dir = Path.Combine(AppPaths.TempDirectory, "update-" + info.Version);
        Directory.CreateDirectory(dir);
        var name = Path.GetFileName(info.Asset.FileName);
        if (string.IsNullOrEmpty(name) || name == "." || name == "..")
            throw new InvalidDataException("Update asset has no usable file name.");
        var dest = Path.Combine(dir, name);
        await new UpdateChecker(Http.Value).DownloadAsync(info.Asset, dest, progress, ct).ConfigureAwait(false);
        return dest;
    }

    /// <summary>
    /// Hands the downloaded file to the OS and returns whether the caller
    /// should quit. Windows: MSI runs passively, the Inno installer closes
    /// running instances itself; macOS: the downloaded image is opened;
    /// Linux AppImage: the new file is copied beside the running one, swapped
    /// in place, and started right away. Anything else is just opened.
    /// </summary>
    public static bool Launch(UpdateInfo info, string file)
    {
        var kind = info.AssetKind ?? "";
        if (kind.EndsWith("-msi", StringComparison.Ordinal))
        {
            Process.Start(new ProcessStartInfo("msiexec.exe") { ArgumentList = { "/i", file, "/passive" }, UseShellExecute = false });
            return true;
        }
        if (kind.EndsWith("-setup", StringComparison.Ordinal))
        {
            Process.Start(new ProcessStartInfo(file, "/SP- /CLOSEAPPLICATIONS") { UseShellExecute = true });
            return true;
        }
        if (kind.StartsWith("osx-", StringComparison.Ordinal))
        {
            Process.Start("open", new[] { file });
            return true;
        }
        if (OperatingSystem.IsLinux() && kind.EndsWith("-appimage", StringComparison.Ordinal) && AppImagePath is { } target)
        {
            var staged = target + ".new";
            File.Copy(file, staged, overwrite: true);
            File.SetUnixFileMode(staged, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute
                                       | UnixFileMode.GroupRead | UnixFileMode.GroupExecute
                                       | UnixFileMode.OtherRead | UnixFileMode.OtherExecute);
            File.Move(staged, target, overwrite: true);
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = false });
            return true;
        }
        ShellHelper.Open(file);
        return false;
    }

    private static bool IsUnder(Environment.SpecialFolder folder)
    {
        var prefix = Environment.GetFolderPath(folder);
        return prefix.Length > 0 && AppContext.BaseDirectory.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
    }
}
