using Microsoft.Win32.SafeHandles;
using S3FastBrowser.Core.Models;

namespace S3FastBrowser.Core.Providers;

/// <summary>
/// IObjectWriter for a local file. Downloads write into a sidecar
/// "&lt;final&gt;.s3fb-partial"; the move onto the final path happens on Complete,
/// so a half-finished file never squats under the real name. Resume works the same
/// way as the S3 shuttle file: the partial is reopened and the manager re-checks it.
/// </summary>
internal sealed class LocalFileWriter : IObjectWriter
{
    private readonly string _final;
    private readonly string _temp;
    private readonly WriteRequest _request;
    private readonly bool _resumed;
    private SafeFileHandle? _handle;

    public LocalFileWriter(string final, WriteRequest request)
    {
        _final = final;
        _request = request;
        _temp = final + LocalStorageProvider.PartialSuffix;
        // Resume only applies when a partial already exists; otherwise a fresh partial is created,
        // truncating any leftover.
        _resumed = request.Resume && File.Exists(_temp);
        // FileShare.None keeps other processes off the partial while parts land, and preallocating
        // request.Size reserves the full length up front.
        _handle = _resumed
            ? File.OpenHandle(_temp, FileMode.Open, FileAccess.ReadWrite, FileShare.None, FileOptions.Asynchronous)
            : File.OpenHandle(_temp, FileMode.Create, FileAccess.ReadWrite, FileShare.None,
                FileOptions.Asynchronous, preallocationSize: request.Size);
    }

    // Resuming needs nothing from outside the file — the partial on disk IS the state.
    public string? ResumeToken => null;
    public bool CanReadBack => true;

    // Ranged GETs write parts in place; there is no buffered map to replay.
    public Task<IReadOnlyDictionary<int, byte[]>?> GetExistingPartsAsync(CancellationToken ct) =>
        Task.FromResult<IReadOnlyDictionary<int, byte[]>?>(_resumed ? null : new Dictionary<int, byte[]>());

    /// <summary>
    /// Fills the whole buffer or reports false; a zero-byte read means the partial ends before
    /// offset plus buffer length.
    /// </summary>
    public async Task<bool> TryReadBackAsync(long offset, Memory<byte> buffer, CancellationToken ct)
    {
        var filled = 0;
        while (filled < buffer.Length)
        {
            var n = await RandomAccess.ReadAsync(_handle!, buffer.Slice(filled), offset + filled, ct).ConfigureAwait(false);
            if (n == 0)
                return false;
            filled += n;
        }

        return true;
    }

    /// <summary>
    /// Releasing the handle leaves the partial on disk, so a later writer with Resume set reopens
    /// it.
    /// </summary>
    public Task SuspendAsync()
    {
        _handle?.Dispose();
        _handle = null;
        return Task.CompletedTask;
    }

    public async Task WritePartAsync(int partNumber, long offset, ReadOnlyMemory<byte> data, byte[] partMd5,
        Action<long>? progress, CancellationToken ct)
    {
        // Empty parts skip the write and report no progress.
        if (data.Length == 0)
            return;
        await RandomAccess.WriteAsync(_handle!, data, offset, ct).ConfigureAwait(false);
        progress?.Invoke(data.Length);
    }

    /// <summary>
    /// The handle must be closed before the move, because FileShare.None would otherwise block
    /// renaming the open partial.
    /// </summary>
    public Task<WriteResult> CompleteAsync(byte[] fullMd5, CancellationToken ct)
    {
        _handle!.Dispose();
        _handle = null;
        File.Move(_temp, _final, overwrite: true);

        // Keep the source's mtime so re-syncing later can tell the copy is current,
        // exactly like S3 LastModified. Best-effort: a failure here must not fail a copy
        // that otherwise landed.
        if (_request.LastModified is { } mtime)
        {
            try { File.SetLastWriteTime(_final, mtime.LocalDateTime); }
            catch (IOException) { }
        }

        return Task.FromResult(new WriteResult(null, null, false));
    }

    public Task AbortAsync()
    {
        _handle?.Dispose();
        _handle = null;
        // A partial that cannot be deleted is left behind rather than failing the abort.
        try { File.Delete(_temp); } catch (IOException) { }
        return Task.CompletedTask;
    }

    public ValueTask DisposeAsync()
    {
        _handle?.Dispose();
        return ValueTask.CompletedTask;
    }
}
