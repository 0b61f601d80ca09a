/*
 * Exposes Amazon S3 and S3-compatible endpoints through the storage-provider interface: browsing,
 * metadata, integrity data, reads, writes, copies, deletes, share links, object versions and query
 * credentials. The constructor turns a connection profile into an upload policy, credentials, a
 * region and one main client. Each bucket operation first awaits ClientFor, which picks a client
 * once per bucket and caches it. On AWS that is a client for the bucket's own region; on a custom
 * endpoint it is either the main client or a path-style client. Those extra clients live in a
 * shared per-provider cache that Dispose releases along with the main client.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using Amazon;
using Amazon.Runtime;
using Amazon.Runtime.CredentialManagement;
using Amazon.S3;
using Amazon.S3.Model;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Query;
using S3FastBrowser.Core.Util;

namespace S3FastBrowser.Core.Providers;

public sealed class S3StorageProvider : IStorageProvider
{
    /// <summary>
    /// Object-metadata key read back by GetIntegrityAsync as an exact, recorded multipart part
    /// size.
    /// </summary>
    internal const string PartSizeMetadata = "s3fb-part-size";

    private readonly ConnectionProfile _profile;
    private readonly S3UploadPolicy _upload;
    private readonly AWSCredentials? _credentials;
    private readonly string? _region;
    private readonly bool _customEndpoint;
    private readonly bool _https;
    private readonly AmazonS3Client _client;
    /// <summary>
    /// Extra clients, keyed case-insensitively by region name or by the fixed key "path-style".
    /// Dispose releases every client stored here.
    /// </summary>
    private readonly ConcurrentDictionary<string, AmazonS3Client> _regionClients = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// One lazily started client resolution per bucket name. Each value resolves to the main client
    /// or to an entry of _regionClients, never to a client of its own.
    /// </summary>
    private readonly ConcurrentDictionary<string, Lazy<Task<AmazonS3Client>>> _bucketClients = new(StringComparer.Ordinal);

    public S3StorageProvider(ConnectionProfile profile)
    {
        _profile = profile;
        // Can still be filled in by ResolveProfile below when the profile names no region.
        _region = profile.Region;
        // A blank storage class or KMS key becomes null, which ServerCopyAsync reads as "keep the
        // source's setting".
        _upload = new S3UploadPolicy(
            string.IsNullOrWhiteSpace(profile.UploadStorageClass) ? null : S3StorageClass.FindValue(profile.UploadStorageClass.Trim()),
            string.IsNullOrWhiteSpace(profile.UploadKmsKeyId) ? null : profile.UploadKmsKeyId.Trim(),
            UploadMetadata.Parse(profile.UploadMetadata));
        string identityUser;
        switch (profile.S3Auth)
        {
            case S3AuthMode.Profile:
                var awsProfile = string.IsNullOrWhiteSpace(profile.AwsProfile) ? "default" : profile.AwsProfile.Trim();
                // The region is passed by ref so that a region set in the named AWS profile fills
                // in an empty connection region. CreateClient, a few lines later, needs that final
                // value.
                _credentials = ResolveProfile(awsProfile, ref _region);
                identityUser = "profile:" + awsProfile;
                break;
            case S3AuthMode.Environment:
                // Null credentials make CreateClient build clients without explicit credentials,
                // so the SDK's standard chain supplies them.
                _credentials = null;
                identityUser = "environment";
                break;
            default:
                // With no access key the client is anonymous; a session token switches to
                // temporary session credentials.
                _credentials = !string.IsNullOrWhiteSpace(profile.AccessKey)
                    ? string.IsNullOrWhiteSpace(profile.SessionToken)
                        ? new BasicAWSCredentials(profile.AccessKey, profile.SecretKey)
                        : new SessionAWSCredentials(profile.AccessKey, profile.SecretKey, profile.SessionToken)
                    : new AnonymousAWSCredentials();
                identityUser = profile.AccessKey ?? string.Empty;
                break;
        }
        _customEndpoint = !string.IsNullOrWhiteSpace(profile.Endpoint);
        _https = !_customEndpoint || profile.Endpoint!.StartsWith("https://", StringComparison.OrdinalIgnoreCase);
        _client = CreateClient(_region);
        Identity = "s3|" + (_customEndpoint ? profile.Endpoint!.TrimEnd('/').ToLowerInvariant() : "aws") + "|" + identityUser;
    }

    /// Profile names from the shared credentials and config files.
    public static IReadOnlyList<string> ListAwsProfiles()
    {
        // A sorted set merges the two files' lists in ordinal order, so a profile named in both
        // appears once.
        var names = new SortedSet<string>(StringComparer.Ordinal);
        // The first source is the shared credentials file. The second reads the config file from
        // AWS_CONFIG_FILE, or from .aws/config under the user profile.
        foreach (Func<IEnumerable<string>> source in (Func<IEnumerable<string>>[])
        [
            () => new SharedCredentialsFile().ListProfileNames(),
            () => new SharedCredentialsFile(Environment.GetEnvironmentVariable("AWS_CONFIG_FILE")
                ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".aws", "config")).ListProfileNames(),
        ])
            try { foreach (var name in source()) names.Add(name); } catch { }
        return names.ToList();
    }

    private static AWSCredentials ResolveProfile(string name, ref string? region)
    {
        // The store chain searches the SDK's shared credential and config stores for the profile
        // name.
        var chain = new CredentialProfileStoreChain();
        if (!chain.TryGetAWSCredentials(name, out var credentials))
            throw new InvalidOperationException(Loc.F("err_profile_not_found", name));
        // An explicit connection region wins. Only a blank one is replaced by the profile's
        // region.
        if (string.IsNullOrWhiteSpace(region) && chain.TryGetProfile(name, out var profile) && profile!.Region is not null)
            region = profile.Region.SystemName;
        // SSO credentials need a client name and a way to show the device-verification page, so
        // the callback opens the verification URI in the browser.
        if (credentials is SSOAWSCredentials sso)
        {
            sso.Options.ClientName = "S3FastBrowser";
            sso.Options.SsoVerificationCallback = args => Util.Browser.Open(args.VerificationUriComplete);
        }
        return credentials;
    }

    public ProviderKind Kind => ProviderKind.S3;

    public string Identity { get; }

    public bool SupportsContainerCreation => true;

    private AmazonS3Client CreateClient(string? region)
        => CreateClient(region, _profile.ForcePathStyle);

    private AmazonS3Client CreateClient(string? region, bool pathStyle)
    {
        // A blank region falls back to us-east-1, so every client has a region even when neither
        // the connection nor the AWS profile supplies one.
        region = string.IsNullOrWhiteSpace(region) ? "us-east-1" : region.Trim();
        var config = new AmazonS3Config
        {
            ForcePathStyle = pathStyle,
            MaxErrorRetry = 3,
            Timeout = TimeSpan.FromMinutes(10),
            RequestChecksumCalculation = RequestChecksumCalculation.WHEN_REQUIRED,
            ResponseChecksumValidation = ResponseChecksumValidation.WHEN_REQUIRED,
        };
        if (_customEndpoint)
        {
            config.ServiceURL = _profile.Endpoint!.Trim();
            config.AuthenticationRegion = region; // many S3-compatible stores ignore it but require a value
        }
        else
        {
            // GetBySystemName maps a region name such as eu-west-1 to the SDK's region endpoint.
            config.RegionEndpoint = Amazon.RegionEndpoint.GetBySystemName(region);
        }
        return _credentials is not null
            ? new AmazonS3Client(_credentials, config)
            : new AmazonS3Client(config); // SDK standard credential chain (env, instance role, profile)
    }

    /// <summary>
    /// Client for a bucket, resolved once per bucket: on AWS the client of the bucket's
    /// own region; on a custom endpoint the virtual-hosted client when the bucket host
    /// resolves, otherwise a path-style client. A forced path-style custom endpoint
    /// always uses the main client.
    /// </summary>
    private Task<AmazonS3Client> ClientFor(string bucket)
    {
        // Path-style addressing puts the bucket in the URL path, so one client serves every bucket
        // and there is nothing to resolve.
        if (_customEndpoint && _profile.ForcePathStyle) return Task.FromResult(_client);
        // The Lazy wrapper lets concurrent callers for the same bucket share one resolution task.
        // GetOrAdd may build more than one Lazy, but only the stored one is ever evaluated.
        return _bucketClients
            .GetOrAdd(bucket, static (b, provider) => new Lazy<Task<AmazonS3Client>>(() =>
                provider._customEndpoint ? provider.ResolveAddressingStyleAsync(b) : provider.ResolveBucketClientAsync(b)), this)
            .Value;
    }

    private async Task<AmazonS3Client> ResolveAddressingStyleAsync(string bucket)
    {
        // Buckets with a dot, or endpoints given as an IP address or localhost, cannot be reached
        // as a bucket subdomain. They go straight to path style.
        var host = new Uri(_profile.Endpoint!.Trim()).Host;
        if (bucket.Contains('.') || IPAddress.TryParse(host, out _)
            || host.Equals("localhost", StringComparison.OrdinalIgnoreCase)) return PathStyleClient;
        try
        {
            // The virtual-hosted name is the bucket plus "." plus the endpoint host. If it
            // resolves to at least one address, the main client, using virtual-hosted addressing
            // unless path style is forced, can reach it.
            var addresses = await Dns.GetHostAddressesAsync(bucket + "." + host).ConfigureAwait(false);
            return addresses.Length > 0 ? _client : PathStyleClient;
        }
        catch (SocketException)
        {
            return PathStyleClient;
        }
    }

    /// <summary>
    /// Built at most once and cached under a fixed key. It uses the provider's region but forces
    /// path-style addressing.
    /// </summary>
    private AmazonS3Client PathStyleClient => _regionClients.GetOrAdd("path-style", _ => CreateClient(_region, pathStyle: true));

    private async Task<AmazonS3Client> ResolveBucketClientAsync(string bucket)
    {
        try
        {
            // S3 reports an empty location for us-east-1 and uses "EU" for eu-west-1. Both are
            // normalised before the region is compared.
            var location = (await _client.GetBucketLocationAsync(new GetBucketLocationRequest { BucketName = bucket }).ConfigureAwait(false)).Location?.Value;
            if (string.IsNullOrEmpty(location)) location = "us-east-1";
            if (location == "EU") location = "eu-west-1";
            // A bucket in the provider's own region reuses the main client. Other regions get one
            // cached client per region. For example, a bucket in eu-west-1 seen from a us-east-1
            // provider uses the "eu-west-1" entry.
            return location.Equals(_region ?? "us-east-1", StringComparison.OrdinalIgnoreCase)
                ? _client
                : _regionClients.GetOrAdd(location, CreateClient);
        }
        catch
        {
            // The fallback is cached like any other result, so later calls for this bucket keep
            // using the main client.
            return _client; // no permission or still propagating: try the default endpoint
        }
    }

    /// <summary>
    /// Example: bucket "data" with key "a/b.txt" formats as "/data/a/b.txt".
    /// </summary>
    public string FormatPath(StoragePath path) => path.IsRoot ? "/" : "/" + path.Container + "/" + path.Key;

    public StoragePath ParsePath(string text)
    {
        text = text.Trim().Replace('\\', '/');
        if (text.StartsWith("s3://", StringComparison.OrdinalIgnoreCase)) text = text[5..];
        text = text.TrimStart('/');
        if (text.Length == 0) return StoragePath.Root;
        var slash = text.IndexOf('/');
        if (slash < 0) return new StoragePath(text, string.Empty);
        var key = text[(slash + 1)..];
        return new StoragePath(text[..slash], key.Length == 0 || key.EndsWith('/') ? key : key + "/");
    }

    public async Task TestAsync(CancellationToken ct)
    {
        // With configured buckets, the connection test is a one-key listing of the first bucket.
        // Without any, it is a bucket listing on the main client. Either call throws on failure.
        var buckets = ConfiguredBuckets();
        if (buckets.Count > 0)
            await (await ClientFor(buckets[0]).ConfigureAwait(false)).ListObjectsV2Async(new ListObjectsV2Request { BucketName = buckets[0], MaxKeys = 1 }, ct).ConfigureAwait(false);
        else
            await _client.ListBucketsAsync(new ListBucketsRequest(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Bucket names may be separated by commas, semicolons, spaces or newlines. An empty result
    /// means "list every bucket the account can see".
    /// </summary>
    private List<string> ConfiguredBuckets()
        => (_profile.Buckets ?? string.Empty).Split([',', ';', ' ', '\n'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();

    public async IAsyncEnumerable<IReadOnlyList<StorageItem>> ListAsync(StoragePath directory,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // The root holds buckets, not objects, so it is returned as a single batch and iteration
        // ends.
        if (directory.IsRoot)
        {
            yield return await ListBucketsAsync(ct).ConfigureAwait(false);
            yield break;
        }
        var client = await ClientFor(directory.Container).ConfigureAwait(false);
        var prefix = directory.DirectoryPrefix;
        // The "/" delimiter makes S3 fold deeper keys into CommonPrefixes. Each page therefore
        // holds only this level's subdirectories and objects, up to 1000 entries.
        var request = new ListObjectsV2Request { BucketName = directory.Container, Prefix = prefix, Delimiter = "/", MaxKeys = 1000 };
        ListObjectsV2Response response;
        do
        {
            response = await client.ListObjectsV2Async(request, ct).ConfigureAwait(false);
            var items = new List<StorageItem>((response.CommonPrefixes?.Count ?? 0) + (response.S3Objects?.Count ?? 0));
            foreach (var common in response.CommonPrefixes ?? new List<string>())
                items.Add(StorageItem.Directory(new StoragePath(directory.Container, common)));
            foreach (var obj in response.S3Objects ?? new List<S3Object>())
            {
                // Skips the empty object that CreateDirectoryAsync puts at the prefix itself, so a
                // directory does not list itself.
                if (obj.Key == prefix) continue; // the directory placeholder itself
                items.Add(ToItem(directory.Container, obj));
            }
            // Each page is yielded as soon as it arrives, so callers can show partial results.
            yield return items;
            // The continuation token from this page drives the next request. The loop ends once S3
            // reports the listing as not truncated.
            request.ContinuationToken = response.NextContinuationToken;
        } while (response.IsTruncated == true);
    }

    private async Task<IReadOnlyList<StorageItem>> ListBucketsAsync(CancellationToken ct)
    {
        var configured = ConfiguredBuckets();
        // Configured buckets are returned without any request, so a user not allowed to list
        // buckets can still browse them. Such entries have no creation date.
        if (configured.Count > 0)
            return configured.Select(b => new StorageItem { Path = new StoragePath(b, string.Empty), Name = b, Type = StorageItemType.Container }).ToList();
        var buckets = new List<StorageItem>();
        var request = new ListBucketsRequest();
        do
        {
            var response = await _client.ListBucketsAsync(request, ct).ConfigureAwait(false);
            foreach (var bucket in response.Buckets ?? new List<S3Bucket>())
                buckets.Add(new StorageItem
                {
                    Path = new StoragePath(bucket.BucketName, string.Empty),
                    Name = bucket.BucketName,
                    Type = StorageItemType.Container,
                    LastModified = bucket.CreationDate,
                });
            // Bucket listing pages through ContinuationToken until S3 returns an empty one.
            request.ContinuationToken = response.ContinuationToken;
        } while (!string.IsNullOrEmpty(request.ContinuationToken));
        return buckets;
    }

    private static StorageItem ToItem(string bucket, S3Object o)
    {
        // A key ending in "/" is a directory placeholder, so it is typed Directory rather than
        // File.
        var isDir = o.Key.EndsWith('/');
        var path = new StoragePath(bucket, o.Key);
        return new StorageItem
        {
            Path = path,
            Name = path.Name,
            Type = isDir ? StorageItemType.Directory : StorageItemType.File,
            Size = o.Size ?? 0,
            LastModified = o.LastModified,
            ETag = Hashes.NormalizeETag(o.ETag),
            StorageClass = o.StorageClass?.Value,
        };
    }

    public async IAsyncEnumerable<StorageItem> ListRecursiveAsync(StoragePath directory,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // There is no bucket to list recursively at the root.
        if (directory.IsRoot) throw new InvalidOperationException(Loc.Get("err_select_bucket"));
        var client = await ClientFor(directory.Container).ConfigureAwait(false);
        // Without a delimiter, every key under the prefix is returned at any depth, placeholders
        // included. DeleteAsync depends on this when it removes a directory.
        var request = new ListObjectsV2Request { BucketName = directory.Container, Prefix = directory.DirectoryPrefix, MaxKeys = 1000 };
        ListObjectsV2Response response;
        do
        {
            response = await client.ListObjectsV2Async(request, ct).ConfigureAwait(false);
            foreach (var obj in response.S3Objects ?? new List<S3Object>())
                yield return ToItem(directory.Container, obj);
            request.ContinuationToken = response.NextContinuationToken;
        } while (response.IsTruncated == true);
    }

    public async Task<StorageItem?> GetItemAsync(StoragePath path, CancellationToken ct)
    {
        if (path.IsRoot) return null;
        var client = await ClientFor(path.Container).ConfigureAwait(false);
        if (path.IsDirectory)
        {
            // Directories are a list concept on S3; existence = at least one key under the prefix.
            var listing = await client.ListObjectsV2Async(new ListObjectsV2Request { BucketName = path.Container, Prefix = path.DirectoryPrefix, MaxKeys = 1 }, ct).ConfigureAwait(false);
            // Example: "photos/" exists if any key starting with "photos/" exists, even without a
            // placeholder object.
            return (listing.KeyCount ?? 0) > 0 ? StorageItem.Directory(path) : null;
        }
        try
        {
            // A HEAD request gives size, date, ETag and content type without downloading the body.
            var meta = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest { BucketName = path.Container, Key = path.Key }, ct).ConfigureAwait(false);
            return new StorageItem { Path = path, Name = path.Name, Type = StorageItemType.File, Size = meta.ContentLength, LastModified = meta.LastModified, ETag = Hashes.NormalizeETag(meta.ETag), ContentType = meta.Headers.ContentType };
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.NotFound)
        {
            // A missing object returns null. Other errors, such as access denied, propagate.
            return null;
        }
    }

    public async Task<ObjectIntegrity?> GetIntegrityAsync(StoragePath path, CancellationToken ct)
    {
        var client = await ClientFor(path.Container).ConfigureAwait(false);
        var meta = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest { BucketName = path.Container, Key = path.Key }, ct).ConfigureAwait(false);
        var etag = Hashes.NormalizeETag(meta.ETag);
        // A multipart ETag ends in "-N", with N parts. Only for more than one part is a part size
        // needed to recompute the ETag.
        var parts = Hashes.ParsePartCount(etag);
        long? partSize = null;
        var partSizeIsExact = false;
        if (parts > 1)
        {
            // A part size recorded in the object's metadata is trusted as exact.
            if (long.TryParse(meta.Metadata[PartSizeMetadata], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var recorded))
            {
                partSize = recorded;
                partSizeIsExact = true;
            }
            else try
            {
                // Otherwise the size of part 1 is requested. That is the usual part size, but it
                // is not marked exact, since it cannot confirm the other parts.
                var part1 = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest { BucketName = path.Container, Key = path.Key, PartNumber = 1 }, ct).ConfigureAwait(false);
                partSize = part1.ContentLength;
            }
            catch (AmazonS3Exception) { }
        }
        return new ObjectIntegrity
        {
            Size = meta.ContentLength,
            ETag = etag,
            ETagIsMd5 = IsETagMd5(meta.ServerSideEncryptionMethod, meta.ServerSideEncryptionCustomerMethod) && Hashes.LooksLikeMd5ETag(etag),
            PartCount = parts,
            PartSize = partSize,
            PartSizeIsExact = partSizeIsExact,
            LastModified = meta.LastModified,
            ContentType = meta.Headers.ContentType,
        };
    }

    // The ETag can only be a whole-object MD5 without SSE-KMS (incl. DSSE) and without SSE-C.
    internal static bool IsETagMd5(ServerSideEncryptionMethod sse, ServerSideEncryptionCustomerMethod? sseCustomer)
        => sse != ServerSideEncryptionMethod.AWSKMS
           && sse != ServerSideEncryptionMethod.AWSKMSDSSE
           && string.IsNullOrEmpty(sseCustomer?.Value);

    public async Task<IReadOnlyList<KeyValuePair<string, string>>> GetPropertiesAsync(StoragePath path, CancellationToken ct)
    {
        // The URI comes first and is the only entry for the root and for directories, which have
        // no object to query.
        var props = new List<KeyValuePair<string, string>> { new("URI", "s3://" + path.Container + "/" + path.Key) };
        if (path.IsRoot || path.IsDirectory) return props;
        var client = await ClientFor(path.Container).ConfigureAwait(false);
        var meta = await client.GetObjectMetadataAsync(new GetObjectMetadataRequest { BucketName = path.Container, Key = path.Key }, ct).ConfigureAwait(false);
        props.Add(new(Loc.Get("prop_size"), Loc.F("prop_bytes", meta.ContentLength)));
        props.Add(new(Loc.Get("prop_last_modified"), meta.LastModified?.ToLocalTime().ToString("G") ?? "-"));
        props.Add(new("ETag", Hashes.NormalizeETag(meta.ETag)));
        props.Add(new("Content-Type", meta.Headers.ContentType ?? "-"));
        // A missing storage class is displayed as STANDARD.
        props.Add(new(Loc.Get("prop_storage_class"), meta.StorageClass?.Value ?? "STANDARD"));
        props.Add(new(Loc.Get("prop_encryption"), meta.ServerSideEncryptionMethod?.Value ?? "-"));
        if (!string.IsNullOrEmpty(meta.VersionId)) props.Add(new("VersionId", meta.VersionId!));
        // The raw ETag is parsed here. The "-N" suffix gives the multipart part count shown in the
        // list.
        var parts = Hashes.ParsePartCount(meta.ETag);
        props.Add(new(Loc.Get("prop_upload"), parts > 1 ? Loc.F("prop_multipart", parts) : Loc.Get("prop_single")));
        // Every user-defined metadata entry is appended, labelled with its key.
        foreach (var raw in meta.Metadata.Keys)
            props.Add(new(Loc.F("prop_metadata", raw), meta.Metadata[raw]));
        return props;
    }

    public async Task ReadRangeAsync(StoragePath path, long offset, Memory<byte> buffer, Action<long>? progress, CancellationToken ct)
    {
        // An empty buffer returns without a request, since the range end would come before its
        // start.
        if (buffer.Length == 0) return;
        var client = await ClientFor(path.Container).ConfigureAwait(false);
        // ByteRange ends are inclusive, so offset 100 with a 50-byte buffer requests bytes 100 to
        // 149. The buffer must be filled completely.
        using var response = await client.GetObjectAsync(new GetObjectRequest { BucketName = path.Container, Key = path.Key, ByteRange = new ByteRange(offset, offset + buffer.Length - 1) }, ct).ConfigureAwait(false);
        await StreamUtil.ReadExactlyAsync(response.ResponseStream, buffer, progress, ct).ConfigureAwait(false);
    }

    public async Task<Stream> OpenReadAsync(StoragePath path, CancellationToken ct)
    {
        var client = await ClientFor(path.Container).ConfigureAwait(false);
        var response = await client.GetObjectAsync(new GetObjectRequest { BucketName = path.Container, Key = path.Key }, ct).ConfigureAwait(false);
        // The caller owns the returned stream and must dispose it.
        return response.ResponseStream;
    }

    public async Task<IObjectWriter> CreateWriterAsync(StoragePath path, WriteRequest request, CancellationToken ct)
    {
        var client = await ClientFor(path.Container).ConfigureAwait(false);
        // The writer receives the bucket's resolved client, the HTTPS flag and the upload policy.
        return await S3ObjectWriter.CreateAsync(client, path.Container, path.Key, request, _https, _upload, ct).ConfigureAwait(false);
    }

    public async Task<bool> TryServerSideCopyAsync(IStorageProvider source, StoragePath sourcePath, StoragePath destinationPath, long size, CancellationToken ct)
    {
        // Server-side copy needs the same endpoint and user, as recorded in Identity. Any other
        // source returns false, so the caller copies through the client.
        if (source is not S3StorageProvider s3 || s3.Identity != Identity) return false;
        try
        {
            await ServerCopyAsync(sourcePath, destinationPath, size, null, ct).ConfigureAwait(false);
            return true;
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.BadRequest
                                           || ex.StatusCode == HttpStatusCode.NotImplemented) // cross-account / unsupported source
        {
            return false; // fall back to client-side transfer
        }
    }

    // Objects above the 5 GiB limit for a single Copy are rebuilt with UploadPartCopy.
    private const long MaxSingleCopySize = 5L * 1024 * 1024 * 1024;
    /// <summary>
    /// 512 MiB parts keep the part count well under the 10,000-part cap for large objects. Example:
    /// 6 GiB gives 12 parts; objects too large for that get larger parts from PartSizing.
    /// </summary>
    private const long CopyPartSize = 512L * 1024 * 1024;

    private async Task ServerCopyAsync(StoragePath sourcePath, StoragePath destinationPath, long size,
        string? sourceVersionId, CancellationToken ct)
    {
        // The copy is sent through the destination bucket's client. The source is addressed by
        // bucket and key inside the request.
        var client = await ClientFor(destinationPath.Container).ConfigureAwait(false);
        if (size > MaxSingleCopySize)
        {
            await MultipartServerCopyAsync(client, sourcePath, destinationPath, size, sourceVersionId, _upload, ct).ConfigureAwait(false);
            return;
        }
        var request = new CopyObjectRequest
        {
            SourceBucket = sourcePath.Container,
            SourceKey = sourcePath.Key,
            SourceVersionId = sourceVersionId,
            DestinationBucket = destinationPath.Container,
            DestinationKey = destinationPath.Key,
            MetadataDirective = S3MetadataDirective.COPY,
        };
        // A copy keeps whatever the source had unless a storage class or KMS key is configured.
        if (_upload.StorageClass is not null) request.StorageClass = _upload.StorageClass;
        if (_upload.KmsKeyId is not null)
        {
            request.ServerSideEncryptionMethod = ServerSideEncryptionMethod.AWSKMS;
            request.ServerSideEncryptionKeyManagementServiceKeyId = _upload.KmsKeyId;
        }
        // The single-request path is used for sizes up to and including 5 GiB.
        await client.CopyObjectAsync(request, ct).ConfigureAwait(false);
    }

    private static async Task MultipartServerCopyAsync(AmazonS3Client client, StoragePath src, StoragePath dst, long size,
        string? sourceVersionId, S3UploadPolicy upload, CancellationToken ct)
    {
        var init = new InitiateMultipartUploadRequest { BucketName = dst.Container, Key = dst.Key };
        // The upload policy is applied to the new upload before any part is copied.
        upload.Apply(init, false);
        var initResponse = await client.InitiateMultipartUploadAsync(init, ct).ConfigureAwait(false);
        // PartSizing starts from 512 MiB and may choose a larger part. The part count follows from
        // the size and the chosen part.
        var partSize = PartSizing.Choose(size, CopyPartSize, ProviderKind.S3);
        var parts = PartSizing.Count(size, partSize);
        // Part ETags are stored by index, so their order stays correct however the parallel copies
        // finish.
        var etags = new PartETag[parts];
        try
        {
            await Parallel.ForEachAsync(Enumerable.Range(0, parts),
                new ParallelOptions { MaxDegreeOfParallelism = 8, CancellationToken = ct },
                async (i, token) =>
                {
                    // Each part is an inclusive byte range. With 6 GiB and 512 MiB parts, part 12
                    // (i = 11) covers 5.5 GiB up to size − 1, and the Min call cuts a shorter last
                    // part at the object's end.
                    var first = i * partSize;
                    var last = Math.Min(size, first + partSize) - 1;
                    var r = await client.CopyPartAsync(new CopyPartRequest
                    {
                        SourceBucket = src.Container, SourceKey = src.Key, SourceVersionId = sourceVersionId,
                        DestinationBucket = dst.Container, DestinationKey = dst.Key,
                        UploadId = initResponse.UploadId, PartNumber = i + 1, FirstByte = first, LastByte = last,
                    }, token).ConfigureAwait(false);
                    etags[i] = new PartETag(i + 1, r.ETag);
                }).ConfigureAwait(false);
            await client.CompleteMultipartUploadAsync(new CompleteMultipartUploadRequest
            {
                BucketName = dst.Container, Key = dst.Key, UploadId = initResponse.UploadId, PartETags = etags.ToList(),
            }, ct).ConfigureAwait(false);
        }
        catch
        {
            // Any failure, cancellation included, aborts the upload so the copied parts are not
            // left behind. CancellationToken.None lets the abort run even after the token has
            // fired. The original exception is then rethrown.
            await client.AbortMultipartUploadAsync(dst.Container, dst.Key, initResponse.UploadId, CancellationToken.None).ConfigureAwait(false);
            throw;
        }
    }

    public async Task DeleteAsync(IReadOnlyList<StoragePath> paths, IProgress<int>? progress, CancellationToken ct)
    {
        var deleted = 0;
        // Deletes are issued bucket by bucket, since each bucket may need a different client.
        foreach (var group in paths.GroupBy(p => p.Container))
        {
            // A bucket or the root anywhere in a group fails the whole group before anything in it
            // is deleted. Groups handled earlier stay deleted.
            if (group.Any(p => p.IsRoot || p.IsContainer))
                throw new InvalidOperationException(Loc.Get("err_delete_bucket"));
            var client = await ClientFor(group.Key).ConfigureAwait(false);
            var batch = new List<string>(1000);
            // Sends the current batch, adds its size to the running total reported to progress,
            // and empties the batch for reuse.
            async Task FlushAsync()
            {
                if (batch.Count == 0) return;
                await DeleteBatchAsync(client, group.Key, batch, ct).ConfigureAwait(false);
                deleted += batch.Count;
                progress?.Report(deleted);
                batch.Clear();
            }
            foreach (var path in group)
            {
                if (path.IsDirectory)
                {
                    await foreach (var item in ListRecursiveAsync(path, ct).ConfigureAwait(false))
                    {
                        batch.Add(item.Path.Key);
                        // The inner flush at exactly 1000 leaves at most 999 keys, so adding the
                        // placeholder never passes the 1000-key limit of one multi-object delete.
                        if (batch.Count == 1000) await FlushAsync().ConfigureAwait(false);
                    }
                    // The placeholder may already have been listed above. DeleteBatchAsync removes
                    // such duplicates before sending.
                    batch.Add(path.DirectoryPrefix); // placeholder object, if it exists
                }
                else
                {
                    batch.Add(path.Key);
                }
                // Catches the batch reaching 1000 after a single key or a placeholder.
                if (batch.Count >= 1000) await FlushAsync().ConfigureAwait(false);
            }
            await FlushAsync().ConfigureAwait(false);
        }
    }

    private static async Task DeleteBatchAsync(AmazonS3Client client, string bucket, List<string> keys, CancellationToken ct)
    {
        // Duplicate keys are removed with ordinal comparison before the request, so each key is
        // sent once.
        var distinct = keys.Distinct(StringComparer.Ordinal).ToList();
        try
        {
            var response = await client.DeleteObjectsAsync(new DeleteObjectsRequest
            {
                BucketName = bucket,
                Quiet = true,
                Objects = distinct.Select(k => new KeyVersion { Key = k }).ToList(),
            }, ct).ConfigureAwait(false);
            if (response.DeleteErrors is { Count: > 0 } errors)
                throw new InvalidOperationException(Loc.F("err_delete_failed", errors.Count, errors[0].Key, errors[0].Message));
        }
        catch (AmazonS3Exception ex) when (ex.StatusCode == HttpStatusCode.BadRequest || ex.StatusCode == HttpStatusCode.NotImplemented)
        {
            // Some S3-compatible endpoints reject multi-object deletes: fall back to singles.
            await Parallel.ForEachAsync(distinct, new ParallelOptions { MaxDegreeOfParallelism = 16, CancellationToken = ct },
                async (key, token) => await client.DeleteObjectAsync(bucket, key, token).ConfigureAwait(false)).ConfigureAwait(false);
        }
    }

    public async Task CreateDirectoryAsync(StoragePath directory, CancellationToken ct)
    {
        var client = await ClientFor(directory.Container).ConfigureAwait(false);
        // Placeholder object: S3 itself has no directories.
        await client.PutObjectAsync(new PutObjectRequest
        {
            BucketName = directory.Container,
            Key = directory.DirectoryPrefix,
            ContentBody = string.Empty,
        }, ct).ConfigureAwait(false);
    }

    public async Task CreateContainerAsync(string name, CancellationToken ct)
    {
        // Buckets are created through the main client, in the provider's own region.
        await _client.PutBucketAsync(new PutBucketRequest { BucketName = name, UseClientRegion = true }, ct).ConfigureAwait(false);
    }

    public TimeSpan? MaxShareLinkValidity => TimeSpan.FromDays(7); // SigV4 presigned-URL cap

    public async Task<ShareLink> CreateShareLinkAsync(StoragePath path, TimeSpan validity, bool forceDownload, CancellationToken ct)
    {
        if (path.IsRoot || path.IsDirectory) throw new InvalidOperationException(Loc.Get("err_share_files_only"));
        // A longer validity is rejected before any client or request is used.
        if (validity > MaxShareLinkValidity!.Value)
            throw new ArgumentOutOfRangeException(nameof(validity), Loc.Get("err_s3_max_validity"));
        var client = await ClientFor(path.Container).ConfigureAwait(false);
        // The expiry is computed in UTC and returned with a zero offset, so the link and the
        // reported expiry agree.
        var expires = DateTime.UtcNow.Add(validity);
        var request = new GetPreSignedUrlRequest
        {
            BucketName = path.Container,
            Key = path.Key,
            Verb = HttpVerb.GET,
            Expires = expires,
            Protocol = _https ? Protocol.HTTPS : Protocol.HTTP,
        };
        if (forceDownload)
            request.ResponseHeaderOverrides.ContentDisposition = ShareLinks.AttachmentDisposition(path.Name);
        var url = await client.GetPreSignedURLAsync(request).ConfigureAwait(false);
        // Session credentials and anonymous access each attach a localized note to the link. Other
        // credentials attach none.
        var note = _credentials switch
        {
            SessionAWSCredentials => Loc.Get("share_note_session"),
            AnonymousAWSCredentials => Loc.Get("share_note_anonymous"),
            _ => null,
        };
        return new ShareLink(new Uri(url), new DateTimeOffset(expires, TimeSpan.Zero), note);
    }

    public bool SupportsVersions => true;

    public bool SupportsSnapshots => false; // S3 has no snapshot concept: versions only.

    public async Task<IReadOnlyList<ObjectVersion>> ListVersionsAsync(StoragePath path, CancellationToken ct)
    {
        var client = await ClientFor(path.Container).ConfigureAwait(false);
        var versions = new List<ObjectVersion>();
        // The prefix listing can also match longer keys that start with this key.
        var request = new ListVersionsRequest { BucketName = path.Container, Prefix = path.Key, MaxKeys = 1000 };
        ListVersionsResponse response;
        do
        {
            response = await client.ListVersionsAsync(request, ct).ConfigureAwait(false);
            foreach (var v in response.Versions ?? [])
            {
                // Listing is ordered by key, so the exact key's versions come before those of
                // longer keys sharing the prefix. The first different key therefore ends the
                // search.
                if (v.Key != path.Key) return versions; // prefix match across a different name
                // An entry without a version ID is recorded as "null", which is how S3 names the
                // version of an object stored without versioning.
                versions.Add(new ObjectVersion(v.VersionId ?? "null", ObjectVersionKind.Version, v.LastModified,
                    v.Size ?? 0, v.ETag, v.IsLatest ?? false, v.IsDeleteMarker ?? false, StorageClass: v.StorageClass?.Value));
            }
            // Version listing pages through a key marker and a version-ID marker together.
            request.KeyMarker = response.NextKeyMarker;
            request.VersionIdMarker = response.NextVersionIdMarker;
        } while (response.IsTruncated == true);
        return versions;
    }

    public async Task<Stream> OpenVersionReadAsync(StoragePath path, ObjectVersion version, CancellationToken ct)
    {
        var client = await ClientFor(path.Container).ConfigureAwait(false);
        // The caller owns the returned stream and must dispose it.
        var response = await client.GetObjectAsync(
            new GetObjectRequest { BucketName = path.Container, Key = path.Key, VersionId = version.Id }, ct).ConfigureAwait(false);
        return response.ResponseStream;
    }

    public async Task RestoreVersionAsync(StoragePath path, ObjectVersion version, CancellationToken ct)
    {
        // A delete marker has no content, so it cannot be copied back.
        if (version.IsDeleteMarker) throw new InvalidOperationException(Loc.Get("ver_err_delete_marker"));
        // The chosen version is copied onto the same key, which makes it the newest version. Sizes
        // over 5 GiB take the multipart path.
        await ServerCopyAsync(path, path, version.Size, version.Id, ct).ConfigureAwait(false);
    }

    public Task CreateSnapshotAsync(StoragePath path, CancellationToken ct) => throw new NotSupportedException();

    public async Task<QueryAccess> GetQueryAccessAsync(StoragePath path, CancellationToken ct)
    {
        var client = await ClientFor(path.Container).ConfigureAwait(false);
        // Without explicit credentials, the SDK's default resolver supplies them, so the query
        // gets the same identity the clients use.
        var resolved = _credentials ?? Amazon.Runtime.Credentials.DefaultAWSCredentialsIdentityResolver.GetCredentials(null);
        // Anonymous access yields no keys, and the access key, secret and token all stay null.
        var immutable = await (resolved is AnonymousAWSCredentials ? Task.FromResult<ImmutableCredentials?>(null) : resolved.GetCredentialsAsync()).ConfigureAwait(false);
        string? endpoint = null;
        string region;
        Uri serviceUrl;
        if (_customEndpoint)
        {
            region = string.IsNullOrWhiteSpace(_region) ? "us-east-1" : _region.Trim();
            serviceUrl = new Uri(_profile.Endpoint!.Trim());
            // A non-default port is kept. For example, an endpoint on port 9000 gives "host:9000",
            // while the default HTTPS port gives just the host.
            endpoint = serviceUrl.IsDefaultPort ? serviceUrl.Host : $"{serviceUrl.Host}:{serviceUrl.Port}";
        }
        else
        {
            // The AWS region comes from the bucket's resolved client, so a bucket in another
            // region is queried there.
            region = client.Config.RegionEndpoint?.SystemName ?? _region ?? "us-east-1";
            serviceUrl = new Uri($"https://s3.{region}.amazonaws.com/");
        }
        return new QueryAccess($"s3://{path.Container}/{path.Key}",
            new S3QueryCredentials(immutable?.AccessKey, immutable?.SecretKey, immutable?.UseToken == true ? immutable.Token : null,
                region, endpoint, _https, ((AmazonS3Config)client.Config).ForcePathStyle),
            serviceUrl);
    }

    public void Dispose()
    {
        // Per-bucket entries point at the main client or at region clients, so disposing these
        // clients covers them as well.
        _client.Dispose();
        foreach (var regionClient in _regionClients.Values)
            regionClient.Dispose();
    }
}
