using System.Text.Json.Serialization;

namespace S3FastBrowser.Core.Updates;

/// <summary>
/// The update feed: the latest version (may start with v), its installers by kind
/// (win-{arch}-setup/-msi, osx-{arch}, linux-{arch}-deb/-appimage) and the release notes page.
/// </summary>
public sealed class UpdateManifest
{
    [JsonPropertyName("version")]
    public string Version { get; init; } = string.Empty;

    [JsonPropertyName("assets")]
    public Dictionary<string, UpdateAsset> Assets { get; init; } = new();

    [JsonPropertyName("notes_url")]
    public string? NotesUrl { get; init; }
}

/// <summary>One installer: https URL, size in bytes, hex SHA-256 and the file name to save it as.</summary>
public sealed class UpdateAsset
{
    [JsonPropertyName("url")]
    public string Url { get; init; } = string.Empty;

    [JsonPropertyName("size")]
    public long Size { get; init; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = string.Empty;

    [JsonPropertyName("file_name")]
    public string FileName { get; init; } = string.Empty;
}
