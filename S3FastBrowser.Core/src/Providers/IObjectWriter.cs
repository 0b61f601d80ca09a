namespace S3FastBrowser.Core.Providers;

/// <summary>
/// Writes one destination object in parts.
/// </summary>
public interface IObjectWriter : IAsyncDisposable
{
    /// <summary>Durable state used to resume the write later.</summary>
    string? ResumeToken { get; }

    /// <summary>Whether <see cref="TryReadBackAsync"/> can be used.</summary>
    bool CanReadBack { get; }

    /// <summary>Parts already written by an earlier session.</summary>
    Task<IReadOnlyDictionary<int, byte[]?>?> GetExistingPartsAsync(CancellationToken ct);

    /// <summary>Re-reads an already-written range from the destination into
    /// <paramref name="buffer"/>, returning false when that range does not exist.</summary>
    Task<bool> TryReadBackAsync(long offset, Memory<byte> buffer, CancellationToken ct);

    /// <summary>Keeps the durable state without ending the write, so a later instance
    /// resumes where this one stopped.</summary>
    Task SuspendAsync();

    /// <summary>Writes one part at its absolute offset and reports cumulative bytes within
    /// this request.</summary>
    Task WritePartAsync(int partNumber, long offset, ReadOnlyMemory<byte> data, byte[]? partMd5, Action<long>? progress, CancellationToken ct);

    /// <summary>
    /// Takes the digest of the whole object so the finished write can be checked against the
    /// source.
    /// </summary>
    Task<WriteResult> CompleteAsync(byte[]? fullMd5, CancellationToken ct);
    /// <summary>
    /// Ends the write without completing it, unlike SuspendAsync, which keeps state for a later
    /// resume.
    /// </summary>
    Task AbortAsync();
}
