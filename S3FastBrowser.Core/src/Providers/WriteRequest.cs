namespace S3FastBrowser.Core.Providers;

/// <summary>Everything a provider needs to plan, upload (possibly resuming) and verify one object.</summary>
public sealed record WriteRequest(
    long Size,
    long PartSize,
    int PartCount,
    string? ContentType,
    DateTimeOffset? LastModified)
{
    /// <summary>
    /// When set, the provider looks for parts already sent and skips them.
    /// </summary>
    public bool Resume { get; init; }
    /// <summary>
    /// Provider-specific state for continuing an interrupted upload; AzureBlobWriter returns null
    /// here and finds sent blocks by their ids instead.
    /// </summary>
    public string? ResumeToken { get; init; }
}

public sealed record WriteResult(string? ETag, byte[]? StoredMd5, bool ETagIsMd5);
