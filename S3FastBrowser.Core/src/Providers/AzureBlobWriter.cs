/*
 * Uploads one object to an Azure block blob through the IObjectWriter contract. A one-part request
 * is sent as a single upload carrying content type, tier, metadata and MD5 header. A request with
 * more parts works differently: each WritePartAsync call stages a block whose id comes from its
 * part number, and CompleteAsync then commits ids 1 to PartCount in order. CompleteAsync also
 * reads the blob properties back to report the stored MD5. On resume, blocks staged earlier are
 * found again by decoding those same ids, and the ETag is carried from the write calls to
 * completion.
 */
using Azure;
using Azure.Storage;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Blobs.Specialized;
using S3FastBrowser.Core.Util;

namespace S3FastBrowser.Core.Providers;

internal sealed class AzureBlobWriter : IObjectWriter
{
    private readonly BlockBlobClient _blob;
    private readonly WriteRequest _request;
    private readonly AccessTier? _tier;
    private readonly IDictionary<string, string> _metadata;
    /// <summary>
    /// Passed as MaximumTransferSize while InitialTransferSize is the data length, so the
    /// single-part path asks the SDK to send the body in one request.
    /// </summary>
    private const long MaxSingleUpload = 4000L * 1024 * 1024; // ~4000 MB single PUT

    public AzureBlobWriter(BlockBlobClient blob, WriteRequest request, AccessTier? tier, IDictionary<string, string> metadata)
    { _blob = blob; _request = request; _tier = tier; _metadata = metadata; }

    /// <summary>
    /// Block ids must be base64 and of equal length within a blob; D6 pads part 7 to "s3fb-000007",
    /// keeping ids the same length up to part 999999.
    /// </summary>
    private static string BlockId(int partNumber) =>
        Convert.ToBase64String(System.Text.Encoding.ASCII.GetBytes($"s3fb-{partNumber:D6}"));

    public string? ResumeToken => null;
    public bool CanReadBack => false;
    private string? _etag;

    public async Task<IReadOnlyDictionary<int, byte[]?>> GetExistingPartsAsync(CancellationToken ct)
    {
        var parts = new Dictionary<int, byte[]?>();
        // Without resume, or with a single part (uploaded whole, never staged), nothing can be
        // reused, so the empty map means every part is sent.
        if (!_request.Resume || _request.PartCount <= 1) return parts;
        try
        {
            var blocks = await _blob.GetBlockListAsync(BlockListTypes.Uncommitted, cancellationToken: ct).ConfigureAwait(false);
            foreach (var b in blocks.Value.UncommittedBlocks)
            {
                // Names that are not valid base64 are skipped instead of failing the whole scan.
                string name; try { name = System.Text.Encoding.ASCII.GetString(Convert.FromBase64String(b.Name)); }
                catch (FormatException) { continue; }
                if (name.StartsWith("s3fb-", StringComparison.Ordinal) && int.TryParse(name.AsSpan(5), out var n))
                {
                    // With Size 10 MiB and PartSize 4 MiB, parts 1 and 2 expect 4 MiB and part 3
                    // expects 10 − 8 = 2 MiB.
                    var expected = Math.Min(_request.PartSize, _request.Size - (n - 1) * _request.PartSize);
                    // Only blocks of exactly the expected size count as already written; null
                    // marks that no checksum is known for that part.
                    if (b.SizeLong == expected) parts[n] = null;
                }
            }
        }
        catch (RequestFailedException ex) when (ex.Status == 404) { /* none */ }
        return parts;
    }

    public Task<bool> TryReadBackAsync(long offset, Memory<byte> buffer, CancellationToken ct) => Task.FromResult(false);
    public Task SuspendAsync() => Task.CompletedTask;

    public async Task WritePartAsync(int partNumber, long offset, ReadOnlyMemory<byte> data, byte[]? partMd5, Action<long> progress, CancellationToken ct)
    {
        using var stream = data.AsStream(progress);
        var validation = partMd5 != null ? new UploadTransferValidationOptions { ChecksumAlgorithm = StorageChecksumAlgorithm.MD5, PrecalculatedChecksum = partMd5 } : null;
        // A single part is not staged as a block, so CompleteAsync has nothing to commit for it.
        if (_request.PartCount == 1)
        {
            var opts = new BlobUploadOptions
            {
                HttpHeaders = new BlobHttpHeaders { ContentType = _request.ContentType, ContentHash = partMd5 },
                AccessTier = _tier,
                Metadata = _metadata,
                TransferValidation = partMd5 != null ? new UploadTransferValidationOptions { ChecksumAlgorithm = StorageChecksumAlgorithm.MD5 } : null,
                TransferOptions = new StorageTransferOptions { InitialTransferSize = Math.Max(1, data.Length), MaximumTransferSize = MaxSingleUpload, MaximumConcurrency = 1 },
            };
            // Stored here because CompleteAsync obtains its own ETag only for multi-part uploads.
            _etag = (await _blob.UploadAsync(stream, opts, ct).ConfigureAwait(false)).Value.ETag.ToString();
            return;
        }
        await _blob.StageBlockAsync(BlockId(partNumber), stream, new BlockBlobStageBlockOptions { TransferValidation = validation }, ct).ConfigureAwait(false);
    }

    public async Task<WriteResult> CompleteAsync(byte[] fullMd5, CancellationToken ct)
    {
        if (_request.PartCount > 1)
        {
            // The blob's content follows this ordered list, so every part from 1 to PartCount must
            // already be staged under its id.
            var ids = Enumerable.Range(1, _request.PartCount).Select(BlockId).ToList();
            var resp = await _blob.CommitBlockListAsync(ids, new CommitBlockListOptions
            {
                HttpHeaders = new BlobHttpHeaders { ContentType = _request.ContentType, ContentHash = fullMd5 },
                AccessTier = _tier,
                Metadata = _metadata,
            }, ct).ConfigureAwait(false);
            _etag = resp.Value.ETag.ToString();
        }
        // Read back the committed properties: Put Block List does not echo MD5.
        var props = (await _blob.GetPropertiesAsync(cancellationToken: ct).ConfigureAwait(false)).Value;
        // StoredMd5 is reported only when the service returns a 16-byte hash; ETagIsMd5 is always
        // false here.
        return new WriteResult(_etag!, props.ContentHash is { Length: 16 } ? props.ContentHash : null, false);
    }

    public Task AbortAsync() => Task.CompletedTask; // uncommitted blocks expire on their own (~7 days)
    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
