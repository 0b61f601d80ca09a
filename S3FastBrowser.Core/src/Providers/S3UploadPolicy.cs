using Amazon.S3;
using Amazon.S3.Model;

namespace S3FastBrowser.Core.Providers;

/// <summary>
/// What a connection profile asks of every object it writes: storage class, SSE-KMS key and
/// user metadata. Null class or key means the bucket's default.
/// </summary>
internal sealed class S3UploadPolicy(S3StorageClass? storageClass, string? kmsKeyId, Dictionary<string, string> metadata)
{
    public S3StorageClass? StorageClass { get; } = storageClass;
    public string? KmsKeyId { get; } = kmsKeyId;

    /// <summary>Applies on either channel; <paramref name="https"/> changes nothing here.</summary>
    public void Apply(InitiateMultipartUploadRequest request, bool https)
    {
        if (StorageClass is not null) request.StorageClass = StorageClass;
        if (KmsKeyId is not null)
        {
            request.ServerSideEncryptionMethod = ServerSideEncryptionMethod.AWSKMS;
            request.ServerSideEncryptionKeyManagementServiceKeyId = KmsKeyId;
        }
        foreach (var (key, value) in metadata) request.Metadata.Add(key, value);
    }

    /// <summary>The same settings for a single-request upload.</summary>
    public void Apply(PutObjectRequest request)
    {
        if (StorageClass is not null) request.StorageClass = StorageClass;
        if (KmsKeyId is not null)
        {
            request.ServerSideEncryptionMethod = ServerSideEncryptionMethod.AWSKMS;
            request.ServerSideEncryptionKeyManagementServiceKeyId = KmsKeyId;
        }
        foreach (var (key, value) in metadata) request.Metadata.Add(key, value);
    }
}
