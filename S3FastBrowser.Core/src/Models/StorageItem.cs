/*
 * Describes one listing entry with init-only properties; the Directory factory builds folder and
 * container entries from a StoragePath.
 */
namespace S3FastBrowser.Core.Models;

/// <summary>One entry of a listing: a container, a directory or a file.</summary>
public sealed class StorageItem
{
    public StoragePath Path { get; init; } = StoragePath.Root;
    public string Name { get; init; } = string.Empty;
    public StorageItemType Type { get; init; }
    public long Size { get; init; }
    public DateTimeOffset? LastModified { get; init; }
    public string? ETag { get; init; }
    public string? StorageClass { get; init; }
    public string? ContentType { get; init; }

    public bool IsDirectory => Type is StorageItemType.Directory or StorageItemType.Container;

    /// <summary>
    /// Appends '/' to a file-style key, so ("b","logs") gives key "logs/", name "logs" and type
    /// Directory; an empty key gives a Container. Size stays 0.
    /// </summary>
    public static StorageItem Directory(StoragePath path, DateTimeOffset? lastModified = null) => new()
    {
        Path = path.AsDirectory(),
        Name = path.Name,
        Type = path.IsContainer ? StorageItemType.Container : StorageItemType.Directory,
        LastModified = lastModified,
    };
}
