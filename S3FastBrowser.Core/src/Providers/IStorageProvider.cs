/*
 * The contract each storage backend implements, so callers can browse, read, write, copy, delete,
 * share and version objects through StoragePath values without knowing the backend. Text is
 * converted to and from paths with FormatPath and ParsePath. Directory contents come either in
 * batches from ListAsync or one item at a time from ListRecursiveAsync. Writes go through an
 * IObjectWriter from CreateWriterAsync, which writes parts, can suspend with a resume token, and
 * then completes or aborts. SupportsContainerCreation, SupportsVersions, SupportsSnapshots and
 * MaxShareLinkValidity tell callers which optional operations apply.
 */
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Query;

namespace S3FastBrowser.Core.Providers;

public interface IStorageProvider : IDisposable
{
    ProviderKind Kind { get; }
    string Identity { get; }
    bool SupportsContainerCreation { get; }

    string FormatPath(StoragePath path);
    /// <summary>
    /// The nullable result lets a provider reject text, so callers must check for null before using
    /// the path.
    /// </summary>
    StoragePath? ParsePath(string text);

    Task TestAsync(CancellationToken ct);
    /// <summary>Lists one directory's immediate children.</summary>
    IAsyncEnumerable<IReadOnlyList<StorageItem>> ListAsync(StoragePath directory, CancellationToken ct);
    /// <summary>
    /// This yields single items rather than the per-batch lists that ListAsync yields, so callers
    /// get a flat stream across the whole subtree.
    /// </summary>
    IAsyncEnumerable<StorageItem> ListRecursiveAsync(StoragePath directory, CancellationToken ct);
    Task<StorageItem?> GetItemAsync(StoragePath path, CancellationToken ct = default);
    Task<ObjectIntegrity> GetIntegrityAsync(StoragePath path, CancellationToken ct);
    Task<IReadOnlyList<KeyValuePair<string, string>>> GetPropertiesAsync(StoragePath path, CancellationToken ct);

    /// <summary>Reads <paramref name="buffer"/>.Length bytes at <paramref name="offset"/>.
    /// <paramref name="progress"/> reports cumulative bytes within this request.</summary>
    Task ReadRangeAsync(StoragePath path, long offset, Memory<byte> buffer, Action<long>? progress, CancellationToken ct);
    Task<Stream> OpenReadAsync(StoragePath path, CancellationToken ct);

    Task<IObjectWriter> CreateWriterAsync(StoragePath path, WriteRequest request, CancellationToken ct);

    /// <summary>
    /// The bool result lets a caller try this first and, when it is false, fall back to copying
    /// through ReadRangeAsync and a writer from CreateWriterAsync.
    /// </summary>
    Task<bool> TryServerSideCopyAsync(IStorageProvider source, StoragePath sourcePath, StoragePath destinationPath, long size, CancellationToken ct);

    Task DeleteAsync(IReadOnlyList<StoragePath> paths, IProgress<int>? progress, CancellationToken ct = default);
    Task CreateDirectoryAsync(StoragePath directory, CancellationToken ct = default);
    Task CreateContainerAsync(string name, CancellationToken ct = default);

    TimeSpan? MaxShareLinkValidity { get; }
    Task<ShareLink> CreateShareLinkAsync(StoragePath path, TimeSpan validity, bool forceDownload, CancellationToken ct = default);

    // Versions and snapshots. Capability flags that callers consult.
    bool SupportsVersions { get; }
    bool SupportsSnapshots { get; }
    Task<IReadOnlyList<ObjectVersion>> ListVersionsAsync(StoragePath path, CancellationToken ct);

    /// <summary>Opens a version or snapshot read-only.</summary>
    Task<Stream> OpenVersionReadAsync(StoragePath path, ObjectVersion version, CancellationToken ct);

    Task RestoreVersionAsync(StoragePath path, ObjectVersion version, CancellationToken ct);
    Task CreateSnapshotAsync(StoragePath path, CancellationToken ct);

    Task<QueryAccess> GetQueryAccessAsync(StoragePath path, CancellationToken ct = default);
}

public enum ObjectVersionKind { Version, Snapshot }
