using System.Collections.Concurrent;
using System.Globalization;
using System.Net;
using Amazon.S3;
using Amazon.S3.Model;
using S3FastBrowser.Core.Util;

namespace S3FastBrowser.Core.Providers;

/// <summary>
/// Uploads one S3 object: a single PutObject when PartCount is 1 (its ETag is the plain MD5),
/// otherwise a multipart upload whose id is the resume token. Suspending leaves the upload open
/// on the server; aborting removes it with its parts.
/// </summary>
internal sealed class S3ObjectWriter : IObjectWriter
{
    private readonly AmazonS3Client _client;
    private readonly string _bucket;
    private readonly string _key;
    private readonly WriteRequest _request;
    private readonly bool _https;
    private readonly S3UploadPolicy _policy;
    private readonly ConcurrentDictionary<int, string> _etags = new();
    private IReadOnlyDictionary<int, byte[]?>? _existing;
    private string? _uploadId;
    private PutObjectResponse? _single;

    private S3ObjectWriter(AmazonS3Client client, string bucket, string key, WriteRequest request, bool https, S3UploadPolicy policy)
    { _client = client; _bucket = bucket; _key = key; _request = request; _https = https; _policy = policy; }

    public static async Task<IObjectWriter> CreateAsync(AmazonS3Client client, string bucket, string key, WriteRequest request,
        bool https, S3UploadPolicy policy, CancellationToken ct)
    {
        var writer = new S3ObjectWriter(client, bucket, key, request, https, policy);
        if (request.PartCount <= 1) return writer;
        if (request.Resume && !string.IsNullOrEmpty(request.ResumeToken))
        {
            writer._uploadId = request.ResumeToken;
            try { writer._existing = await writer.ListPartsAsync(ct).ConfigureAwait(false); }
            // The upload is gone (completed, aborted or expired): start over with a new one.
            catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound || ex.ErrorCode == "NoSuchUpload") { writer._uploadId = null; }
            // Listing refused: the parts stay unknown (null) and the checkpoint is trusted.
            catch (AmazonS3Exception) { }
        }
        if (writer._uploadId is null)
        {
            var init = new InitiateMultipartUploadRequest { BucketName = bucket, Key = key, ContentType = request.ContentType };
            policy.Apply(init, https);
            // Recorded so GetIntegrityAsync knows the exact part layout of the finished object.
            init.Metadata.Add(S3StorageProvider.PartSizeMetadata, request.PartSize.ToString(CultureInfo.InvariantCulture));
            writer._uploadId = (await client.InitiateMultipartUploadAsync(init, ct).ConfigureAwait(false)).UploadId;
            writer._existing = new Dictionary<int, byte[]?>();
        }
        return writer;
    }

    public string? ResumeToken => _uploadId;
    public bool CanReadBack => false;

    public Task<IReadOnlyDictionary<int, byte[]?>?> GetExistingPartsAsync(CancellationToken ct) => Task.FromResult(_existing);

    /// <summary>
    /// Lists the parts already uploaded and remembers their ETags for CompleteAsync. A part of the
    /// wrong size counts as not sent; a part ETag is its MD5 unless the upload uses SSE-KMS (null).
    /// </summary>
    private async Task<IReadOnlyDictionary<int, byte[]?>> ListPartsAsync(CancellationToken ct)
    {
        var parts = new Dictionary<int, byte[]?>();
        var request = new ListPartsRequest { BucketName = _bucket, Key = _key, UploadId = _uploadId, MaxParts = 1000 };
        ListPartsResponse response;
        do
        {
            response = await _client.ListPartsAsync(request, ct).ConfigureAwait(false);
            foreach (var p in response.Parts ?? new List<PartDetail>())
            {
                if (p.PartNumber is not { } n || n < 1 || n > _request.PartCount) continue;
                var expected = Math.Min(_request.PartSize, _request.Size - (n - 1) * _request.PartSize);
                if (p.Size != expected) continue;
                _etags[n] = p.ETag;
                var etag = Hashes.NormalizeETag(p.ETag);
                parts[n] = _policy.KmsKeyId is null && !etag.Contains('-') && Hashes.LooksLikeMd5ETag(etag) ? Convert.FromHexString(etag) : null;
            }
            request.PartNumberMarker = response.NextPartNumberMarker?.ToString(CultureInfo.InvariantCulture);
        } while (response.IsTruncated == true);
        return parts;
    }

    public Task<bool> TryReadBackAsync(long offset, Memory<byte> buffer, CancellationToken ct) => Task.FromResult(false);
    public Task SuspendAsync() => Task.CompletedTask;

    public async Task WritePartAsync(int partNumber, long offset, ReadOnlyMemory<byte> data, byte[]? partMd5, Action<long>? progress, CancellationToken ct)
    {
        using var stream = data.AsStream(progress);
        var md5 = partMd5 is null ? null : Convert.ToBase64String(partMd5);
        // Over TLS the Content-MD5 guards the bytes, so the payload need not be hashed for signing.
        bool? unsigned = _https ? true : null;
        if (_uploadId is null)
        {
            var put = new PutObjectRequest
            {
                BucketName = _bucket, Key = _key, InputStream = stream, ContentType = _request.ContentType,
                MD5Digest = md5, DisablePayloadSigning = unsigned,
            };
            _policy.Apply(put);
            _single = await _client.PutObjectAsync(put, ct).ConfigureAwait(false);
            return;
        }
        var response = await _client.UploadPartAsync(new UploadPartRequest
        {
            BucketName = _bucket, Key = _key, UploadId = _uploadId, PartNumber = partNumber,
            InputStream = stream, PartSize = data.Length, MD5Digest = md5, DisablePayloadSigning = unsigned,
        }, ct).ConfigureAwait(false);
        _etags[partNumber] = response.ETag;
    }

    public async Task<WriteResult> CompleteAsync(byte[]? fullMd5, CancellationToken ct)
    {
        if (_uploadId is null)
            return new WriteResult(_single!.ETag, null, S3StorageProvider.IsETagMd5(_single.ServerSideEncryptionMethod, _single.ServerSideEncryptionCustomerMethod));
        // Parts sent by an earlier session are only known to the server.
        if (_etags.Count < _request.PartCount) await ListPartsAsync(ct).ConfigureAwait(false);
        var response = await _client.CompleteMultipartUploadAsync(new CompleteMultipartUploadRequest
        {
            BucketName = _bucket, Key = _key, UploadId = _uploadId,
            PartETags = Enumerable.Range(1, _request.PartCount).Select(n => new PartETag(n, _etags[n])).ToList(),
        }, ct).ConfigureAwait(false);
        return new WriteResult(response.ETag, null, S3StorageProvider.IsETagMd5(response.ServerSideEncryptionMethod, null));
    }

    public async Task AbortAsync()
    {
        if (_uploadId is null) return;
        // An upload that cannot be aborted is left to the bucket's lifecycle rules.
        try
        {
            await _client.AbortMultipartUploadAsync(new AbortMultipartUploadRequest { BucketName = _bucket, Key = _key, UploadId = _uploadId },
                CancellationToken.None).ConfigureAwait(false);
        }
        catch (AmazonS3Exception) { }
    }

    public ValueTask DisposeAsync() => ValueTask.CompletedTask;
}
