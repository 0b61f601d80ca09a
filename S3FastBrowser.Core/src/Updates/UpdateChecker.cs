/*
 * Checks a JSON update feed for a newer release and downloads its package. CheckAsync fetches and
 * parses the manifest, compares versions, and picks the first asset among the kinds that
 * PlatformKinds orders for this machine. DownloadAsync then streams that asset over HTTPS into a
 * side file, hashing as it writes. It moves the file into place only when its SHA-256 matches the
 * manifest.
 */
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text.Json;
using S3FastBrowser.Core.Localization;

namespace S3FastBrowser.Core.Updates;

public sealed record UpdateInfo(Version Version, UpdateManifest Manifest, UpdateAsset? Asset, string? AssetKind);

public sealed class UpdateChecker(HttpClient http)
{
    public static Version CurrentVersion { get; } = typeof(UpdateChecker).Assembly.GetName().Version ?? new(0, 0);

    public async Task<UpdateInfo?> CheckAsync(Uri feed, Version current, IReadOnlyList<string> preferredKinds, CancellationToken ct)
    {
        using HttpResponseMessage response = await http.GetAsync(feed, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        UpdateManifest manifest = await JsonSerializer.DeserializeAsync<UpdateManifest>(
                await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false), (JsonSerializerOptions?)null, ct).ConfigureAwait(false)
            ?? throw new InvalidDataException(Loc.Get("update_err_manifest"));
        // Tags written as "v1.4.2" or "V1.4.2" parse once the leading letter is stripped.
        if (!Version.TryParse(manifest.Version.TrimStart('v', 'V'), out Version? latest))
            throw new InvalidDataException(Loc.Get("update_err_manifest"));
        if (Normalize(latest) <= Normalize(current)) return null;
        foreach (string kind in preferredKinds)
        {
            // An asset whose URL is not a well-formed absolute URI is skipped in favour of the
            // next preferred kind.
            if (manifest.Assets.TryGetValue(kind, out UpdateAsset? asset)
                && Uri.IsWellFormedUriString(asset.Url, UriKind.Absolute))
                return new UpdateInfo(latest, manifest, asset, kind);
        }
        // A newer version with no usable asset still yields an UpdateInfo, with a null asset and
        // kind.
        return new UpdateInfo(latest, manifest, null, null);
    }

    public async Task DownloadAsync(UpdateAsset asset, string destination, IProgress<double>? progress, CancellationToken ct)
    {
        if (!Uri.TryCreate(asset.Url, UriKind.Absolute, out Uri? uri) || uri.Scheme != Uri.UriSchemeHttps)
            throw new InvalidDataException(Loc.Get("update_err_https"));
        // Writing to a side file keeps the destination from ever holding an unverified download.
        string partial = destination + ".s3fb-partial";
        using HttpResponseMessage response = await http.GetAsync(
            uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        // The manifest size is the fallback when the server sends no Content-Length. If neither is
        // positive, no progress is reported.
        long total = response.Content.Headers.ContentLength ?? asset.Size;
        await using Stream source = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
        await using FileStream output = new(partial, FileMode.Create, FileAccess.Write, FileShare.None,
            1024 * 1024, FileOptions.Asynchronous);
        using IncrementalHash sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        byte[] buffer = new byte[1024 * 1024];
        long done = 0;
        int read;
        while ((read = await source.ReadAsync(buffer, ct).ConfigureAwait(false)) > 0)
        {
            sha.AppendData(buffer, 0, read);
            await output.WriteAsync(buffer.AsMemory(0, read), ct).ConfigureAwait(false);
            done += read;
            // Progress is a percentage: for example, 50 MB done of 200 MB reports 25.
            if (total > 0) progress?.Report(done * 100.0 / total);
        }
        if (!Convert.ToHexString(sha.GetHashAndReset()).Equals(asset.Sha256.Trim(), StringComparison.OrdinalIgnoreCase))
        {
            // The stream must be closed before deleting, because it was opened with
            // FileShare.None.
            await output.DisposeAsync().ConfigureAwait(false);
            File.Delete(partial);
            throw new InvalidDataException(Loc.F("update_err_hash", asset.FileName));
        }
        // Closing first flushes the data and releases the handle so the move can succeed.
        await output.DisposeAsync().ConfigureAwait(false);
        File.Move(partial, destination, overwrite: true);
    }

    public static IReadOnlyList<string> PlatformKinds(bool installedWithInnoSetup, bool runningAsAppImage)
    {
        // Any architecture other than Arm64 maps to x64.
        string arch = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "arm64" : "x64";
        if (OperatingSystem.IsWindows())
            return installedWithInnoSetup ? [$"win-{arch}-setup", "win-x64-setup"] : [$"win-{arch}-msi", "win-x64-msi"];
        if (OperatingSystem.IsMacOS()) return [$"osx-{arch}"];
        // The format the app is currently running as comes first, and the other Linux package
        // follows.
        return runningAsAppImage ? [$"linux-{arch}-appimage", $"linux-{arch}-deb"] : [$"linux-{arch}-deb", $"linux-{arch}-appimage"];
    }

    private static Version Normalize(Version v) => new(v.Major, v.Minor, Math.Max(0, v.Build), Math.Max(0, v.Revision));
}
