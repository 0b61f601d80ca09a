namespace S3FastBrowser.Core.Models;

/// <summary>
/// A saved connection to an S3-compatible or Azure Blob store. Persisted as JSON, so every field is
/// a public get/set property.
/// </summary>
public sealed class ConnectionProfile
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Name { get; set; } = string.Empty;
    public ProviderKind Kind { get; set; } = ProviderKind.S3;

    // S3
    public S3AuthMode S3Auth { get; set; } = S3AuthMode.AccessKeys;
    public string? AwsProfile { get; set; }
    /// <summary>Custom endpoint URL (S3-compatible services, Azure account URL); null for AWS / the default.</summary>
    public string? Endpoint { get; set; }
    public string? Region { get; set; }
    public string? AccessKey { get; set; }
    public string? SecretKey { get; set; }
    public string? SessionToken { get; set; }
    public bool ForcePathStyle { get; set; }
    /// <summary>Buckets to show when listing all buckets is not allowed; separated by , ; space or newline.</summary>
    public string? Buckets { get; set; }

    // Azure
    public AzureAuthMode AzureAuth { get; set; } = AzureAuthMode.ConnectionString;
    public string? AccountName { get; set; }
    public string? AccountKey { get; set; }
    public string? ConnectionString { get; set; }
    public string? SasUrl { get; set; }
    public string? TenantId { get; set; }
    /// <summary>Serialized Entra authentication record (base64), kept so the login is not repeated.</summary>
    public string? AzureAuthRecord { get; set; }

    // Uploads
    public string? UploadStorageClass { get; set; }
    public string? UploadKmsKeyId { get; set; }
    /// <summary>Raw "key=value" lines applied as metadata to uploads.</summary>
    public string? UploadMetadata { get; set; }

    /// <summary>A copy with the same <see cref="Id"/>.</summary>
    public ConnectionProfile Clone() => (ConnectionProfile)MemberwiseClone();
}
