using System.Runtime.CompilerServices;

namespace S3FastBrowser.Core.Providers;

/// <summary>
/// Storage-layer contract for the post-upload verify pass.
///
/// What it returns is *integrity data a client can compute to verify what it
/// uploaded* — size, content MD5, and (when S3 reports it) a count of part
/// MD5s.
/// </summary>
public sealed record ObjectIntegrity
{
    /// <summary>Object byte length. For S3 = Content-Length; Azure = BlobProperties.ContentLength.</summary>
    public required long Size { get; init; }

    /// <summary>The provider's raw ETag, surrounding quotes included (AWSSDK convention).</summary>
    public string? ETag { get; init; }

    /// <summary>
    /// Object content MD5 — the canonical CRC for the file. 16 bytes when
    /// present, null when the provider doesn't carry one (Azure non-block,
    /// B2 large file when not requested at upload, etc.).
    /// </summary>
    public byte[]? ContentMd5 { get; init; }

    /// <summary>True when ETag is a single-MD5 (provider's response is the object's whole-content MD5).</summary>
    public bool ETagIsMd5 { get; init; }

    /// <summary>
    /// Stored part count. Set only when the provider exposes the per-part
    /// MD5 surface (S3 multipart and S3-compat such as Wasabi, DigitalOcean,
    /// Backblaze S3). Null on Azure block blobs (no S3-shaped per-part MD5),
    /// Azure single-PUT, S3 single-PUT, B2 large files, and B2 single-PUTs —
    /// none of those return the per-part MD5 list in a parseable form.
    /// </summary>
    public int? PartCount { get; init; }

    /// <summary>
    /// The provider's part/block size when knowable from upload metadata
    /// (e.g. B2 large file's SHA1 array length). Null for S3 / Azure
    /// / B2-small — the only sizing that exists for those is the multipart
    /// parameters the upload code decided from its threshold inputs, which
    /// the verify path doesn't try to back-derive.
    /// </summary>
    public long? PartSize { get; init; }

    /// <summary>
    /// True when <see cref="PartSize"/> is the provider's actual stored part
    /// size (B2 large file). False when PartSize is null OR when the value
    /// was derived from a heuristic (S3 with an OverrideChunkSizeBytes, or
    /// computed from Size / PartCount) — those drive informational display,
    /// not verification, and the renderer shows "—" instead of a number.
    /// </summary>
    public bool PartSizeIsExact { get; init; }

    /// <summary>
    /// Provider's reported Content-Type. Informational only; doesn't play
    /// into the verify decision.
    /// </summary>
    public string? ContentType { get; init; }

    /// <summary>
    /// Provider's reported object creation time, when surfaced in the API
    /// response. For S3, AWSSDK populates <c>GetObjectMetadataResponse.LastModified</c>;
    /// Azure leaves the surfacing path lazy and the field defaults to null.
    /// The verify renderer shows "—" when null.
    /// </summary>
    public DateTimeOffset? LastModified { get; init; }
}
