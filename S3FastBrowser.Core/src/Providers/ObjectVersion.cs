/*
 * Describes one version of an object or a delete marker, with its metadata.
 */
namespace S3FastBrowser.Core.Providers;

public sealed record ObjectVersion(
    string Id,
    ObjectVersionKind Kind,
    DateTimeOffset? LastModified,
    long Size,
    string? ETag,
    bool IsLatest,
    bool IsDeleteMarker,
    byte[]? ContentMd5 = null,
    string? StorageClass = null);
