/*
 * Adapts Azure Blob Storage to the app's IStorageProvider contract. From one ConnectionProfile it
 * builds either an account-wide BlobServiceClient or, for a SAS URL that names a container, a
 * single BlobContainerClient. All blob access goes through the Container and Blob helpers, so both
 * client shapes share the same listing, reading, writing, versioning and deletion code. For Entra
 * ID, the interactive sign-in is deferred to EnsureSignedInAsync, which stores the resulting auth
 * record back into the shared profile and raises the static ProfileUpdated event. Share links and
 * query credentials are issued as SAS: shared-key clients sign themselves, and OAuth falls back to
 * a user delegation key cached per instance.
 */
using System.Runtime.CompilerServices;
using Azure;
using Azure.Core;
using Azure.Identity;
using Azure.Storage;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using Azure.Storage.Sas;
using Azure.Storage.Blobs.Specialized;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Query;
using S3FastBrowser.Core.Util;

namespace S3FastBrowser.Core.Providers;

/// <summary>
/// Instances are tied to one profile; Identity and the client fields are fixed in the constructor,
/// and only the cached delegation key and the profile's auth record change afterwards.
/// </summary>
public sealed class AzureBlobStorageProvider : IStorageProvider
{
    /// Wird ausgeloest, wenn das Profil geaendert wurde (OAuth: neu gespeicherter AzureAuthRecord).
    public static event Action<ConnectionProfile>? ProfileUpdated;

    /// <summary>
    /// Kept by reference, not copied: EnsureSignedInAsync writes AzureAuthRecord into this same
    /// object, and GetQueryAccessAsync re-reads its raw credential fields.
    /// </summary>
    private readonly ConnectionProfile _profile;
    /// <summary>
    /// For the four auth modes handled below, exactly one of _service and _singleContainer is set;
    /// SupportsContainerCreation and the SAS fallback branch on which one it is.
    /// </summary>
    private readonly BlobServiceClient? _service;
    /// An einen Container gebundene Variante: nur der Container ist zugaenglich, keine
    /// Container-Erstellung, keine Berechtigung auf Blob der Ebene Konto (z.B. per SAS-URL).
    private readonly BlobContainerClient? _singleContainer;
    /// OAuth-Variante: dieselbe Anmeldung wie im Azure-Portal — ein Browser oeffnet sich
    /// und nach der Anmeldung arbeitet die App mit dem aufgenommenen Anmeldeatensatz.
    private readonly InteractiveBrowserCredential? _entra;
    /// Nutzer-Delegationsschluessel fuer Link-SAS-URLs bei OAuth.
    private UserDelegationKey? _delegationKey;
    /// Optional ausgewaehlte Zugriffsebene fuer Uploads.
    private readonly AccessTier? _uploadTier;
    /// Metadaten fuer Uploads, aus Rohzeilen „Schluessel:Wert“ gelesen.
    private readonly Dictionary<string, string> _uploadMetadata;

    /// Token-Bereich fuer Azure Storage.
    private static readonly string[] StorageScope = ["https://storage.azure.com/.default"];

    public AzureBlobStorageProvider(ConnectionProfile profile)
    {
        _profile = profile;
        // A blank tier stays null, so neither writers nor server-side copies send any access tier;
        // otherwise the trimmed text becomes the tier, e.g. " Cool " gives "Cool".
        _uploadTier = string.IsNullOrWhiteSpace(profile.UploadStorageClass)
            ? (AccessTier?)null : new AccessTier(profile.UploadStorageClass.Trim());
        _uploadMetadata = UploadMetadata.Parse(profile.UploadMetadata);
        // Blobnamen unveraendert lassen (Schraegstriche nicht kuerzen).
        var options = new BlobClientOptions(BlobClientOptions.ServiceVersion.V2026_10_06)
        {
            TrimBlobNameSlashes = false
        };
        // Upload/Copy-Retries: bei großen Dateien ist ein Blip häufig — 4 Wdh.
        options.Retry.MaxRetries = 4;
        // Each network operation may take up to ten minutes before it counts as failed and the
        // four retries above come into play, which leaves room for large block transfers.
        options.Retry.NetworkTimeout = TimeSpan.FromMinutes(10);

        // Each mode decides which client type exists and which credential it carries; later SAS
        // generation depends on that choice.
        switch (profile.AzureAuth)
        {
            case AzureAuthMode.ConnectionString:
                // Require rejects a blank connection string with a localized error before any
                // client is built.
                _service = new BlobServiceClient(Require(profile.ConnectionString, "field_connection_string"), options);
                break;
            case AzureAuthMode.AccountKey:
            {
                var account = Require(profile.AccountName, "field_account_name");
                var uri = string.IsNullOrWhiteSpace(profile.Endpoint)
                    ? new Uri($"https://{account}.blob.core.windows.net")
                    : new Uri(profile.Endpoint.Trim());
                _service = new BlobServiceClient(uri,
                    new StorageSharedKeyCredential(account, Require(profile.AccountKey, "field_account_key")), options);
                break;
            }
            case AzureAuthMode.SasUrl:
            {
                // Require trims the SAS URL first, so surrounding whitespace does not reach the
                // Uri parser.
                var uri = new Uri(Require(profile.SasUrl, "field_sas_url"));
                // SAS ⇒ URL mit BlobContainerName ermittelt den Container; ansonsten Dienstvariante (SAS für Konto-Ebene).
                if (!string.IsNullOrEmpty(new BlobUriBuilder(uri).BlobContainerName))
                    _singleContainer = new BlobContainerClient(uri, options);
                else
                    _service = new BlobServiceClient(uri, options);
                break;
            }
            case AzureAuthMode.EntraId:
            {
                // OAuth: interaktive Browser-Anmeldung wie im Azure-Portal;
                // Berechtigungen (Storage-Datenrolle) erteilt der Azure-Administrator.
                var account = Require(profile.AccountName, "field_account_name");
                var uri = string.IsNullOrWhiteSpace(profile.Endpoint)
                    ? new Uri($"https://{account}.blob.core.windows.net")
                    : new Uri(profile.Endpoint.Trim());
                // The credential is also stored in _entra, which is what marks this instance as
                // OAuth for sign-in, share-link limits and delegation SAS.
                _entra = CreateEntraCredential(profile);
                _service = new BlobServiceClient(uri, _entra, options);
                break;
            }
        }

        // The account name comes from whichever client exists and is lowercased into Identity,
        // e.g. "MyAcct" gives "azure|myacct"; TryServerSideCopyAsync treats two providers with
        // equal Identity as the same account, regardless of their auth modes.
        var accountName = _service?.AccountName ?? _singleContainer!.AccountName;
        Identity = $"azure|{accountName}".ToLowerInvariant();
    }

    /// <summary>
    /// Throws an ArgumentException whose localized message names the missing field when the value
    /// is null, empty or whitespace; otherwise returns the trimmed value.
    /// </summary>
    private static string Require(string? value, string fieldKey) =>
        string.IsNullOrWhiteSpace(value)
            ? throw new ArgumentException(Loc.F("err_field_missing", Loc.Get(fieldKey)))
            : value.Trim();

    /// <summary>Anmeldungsdaten des Anmeldeprofils ⇒ <see cref="InteractiveBrowserCredential"/>.</summary>
    private static InteractiveBrowserCredential CreateEntraCredential(ConnectionProfile profile)
    {
        // A blank tenant is passed as null, which leaves the tenant choice to the library; the
        // named persistent token cache lets tokens outlive the process.
        var credentialOptions = new InteractiveBrowserCredentialOptions
        {
            TenantId = string.IsNullOrWhiteSpace(profile.TenantId) ? null : profile.TenantId.Trim(),
            // Tokencache dauerhaft speichern.
            TokenCachePersistenceOptions = new TokenCachePersistenceOptions { Name = "S3FastBrowser" }
        };
        // The stored record is the Base64 text that EnsureSignedInAsync produced; giving it to the
        // credential lets silent sign-in reuse the cached account.
        if (!string.IsNullOrEmpty(profile.AzureAuthRecord))
        {
            // Invalid Base64 or an unreadable record is swallowed on purpose, so the credential is
            // still created and only asks for a fresh interactive sign-in.
            try
            {
                using var stream = new MemoryStream(Convert.FromBase64String(profile.AzureAuthRecord));
                credentialOptions.AuthenticationRecord = AuthenticationRecord.Deserialize(stream);
            }
            catch
            {
                // Ungueltige Profildaten ⇒ neue Anmeldung.
            }
        }
        return new InteractiveBrowserCredential(credentialOptions);
    }

    /// <summary>
    /// OAuth: im Profil vorhandenen Anmeldeatensatz prüfen — bei Bedarf im Browser
    /// anmelden (kein Fenster bei Cache-Treffer im Token-Cache).
    /// Danach den Anmeldeatensatz im Profil speichern ⇒ spätere Starts ohne Fenster.
    /// </summary>
    private async Task EnsureSignedInAsync(CancellationToken ct)
    {
        // Returns at once for every non-OAuth mode and whenever the profile already holds a
        // record, so the interactive flow runs at most once per profile while a record is present.
        if (_entra is null || !string.IsNullOrEmpty(_profile.AzureAuthRecord))
            return;
        // AuthenticateAsync opens a browser only when the token cache cannot satisfy the storage
        // scope; cancellation aborts the wait.
        var record = await _entra.AuthenticateAsync(new TokenRequestContext(StorageScope), ct).ConfigureAwait(false);
        using var stream = new MemoryStream();
        await record.SerializeAsync(stream, ct).ConfigureAwait(false);
        // The serialized record is Base64-encoded into the shared profile, the same format
        // CreateEntraCredential decodes at the next start.
        _profile.AzureAuthRecord = Convert.ToBase64String(stream.ToArray());
        // ProfileUpdated is static, so every subscriber sees updates from every provider instance
        // and receives the mutated profile itself.
        ProfileUpdated?.Invoke(_profile);
    }

    /// <summary>
    /// SAS-URL für ein Blob: mit Kontoschlüssel eine normale Blob-SAS,
    /// sonst (OAuth) ersatzweise eine Nutzer-Delegations-SAS.
    /// </summary>
    private async Task<Uri> ReadSasUriAsync(BlobBaseClient blob, DateTimeOffset expires, string? contentDisposition, CancellationToken ct)
    {
        // A client created by WithSnapshot or WithVersion carries snapshot or version query
        // parameters, which the builder exposes here for the SAS scope.
        var source = new BlobUriBuilder(blob.Uri);
        // The resource kind is chosen with snapshot taking precedence over version, and a plain
        // blob gets the blob kind; the start is backdated five minutes, and the link is HTTPS-only
        // unless the blob URI itself is http.
        var sasBuilder = new BlobSasBuilder(BlobSasPermissions.Read, expires)
        {
            BlobContainerName = blob.BlobContainerName,
            BlobName = blob.Name,
            Resource = !string.IsNullOrEmpty(source.Snapshot) ? "bs" : !string.IsNullOrEmpty(source.VersionId) ? "bv" : "b",
            Snapshot = string.IsNullOrEmpty(source.Snapshot) ? null : source.Snapshot,
            BlobVersionId = string.IsNullOrEmpty(source.VersionId) ? null : source.VersionId,
            // Beginn leicht zurückdatieren wegen Uhrenversatz.
            StartsOn = DateTimeOffset.UtcNow.AddMinutes(-5),
            Protocol = blob.Uri.Scheme == Uri.UriSchemeHttps ? SasProtocol.Https : SasProtocol.HttpsAndHttp
        };
        // A non-null disposition is signed into the SAS and returned as the response header when
        // the link is opened, which forces a download instead of inline display.
        if (contentDisposition is not null)
            sasBuilder.ContentDisposition = contentDisposition;

        // Clients built with a shared key can sign locally; this path needs no network call.
        if (blob.CanGenerateSasUri)
            return blob.GenerateSasUri(sasBuilder);

        // The delegation fallback needs both an account-level client and an OAuth credential; a
        // SAS-only profile cannot mint new signatures, so it fails with a localized error.
        if (_service is null || _entra is null)
            throw new InvalidOperationException(Loc.Get("err_sas_no_share"));
        var key = await DelegationKeyAsync(expires, ct).ConfigureAwait(false);
        // Assigning the signature to the builder that parsed the original URI keeps any snapshot
        // or version query parameters in the final link.
        source.Sas = sasBuilder.ToSasQueryParameters(key, _service.AccountName);
        return source.ToUri();
    }

    /// <summary>Nutzer-Delegationsschlüssel — selten gewechselt innerhalb eines App-Laufs.</summary>
    private async Task<UserDelegationKey> DelegationKeyAsync(DateTimeOffset expires, CancellationToken ct)
    {
        // The cached key is reused unless it is missing or expires before the requested end, e.g.
        // a link for three days ahead with a key ending in two days triggers a new key.
        var key = _delegationKey;
        if (key is null || key.SignedExpiresOn < expires)
        {
            // New keys are valid from five minutes ago to seven days ahead, which matches the
            // seven-day MaxShareLinkValidity for OAuth and comfortably covers the twelve-hour
            // query SAS.
            key = (await _service!.GetUserDelegationKeyAsync(DateTimeOffset.UtcNow.AddMinutes(-5),
                DateTimeOffset.UtcNow.AddDays(7), ct).ConfigureAwait(false)).Value;
            _delegationKey = key;
        }
        return key;
    }

    public ProviderKind Kind => ProviderKind.AzureBlob;
    public string Identity { get; }
    /// <summary>
    /// Only an account-level client can create containers; a container-scoped SAS cannot.
    /// </summary>
    public bool SupportsContainerCreation => _service is not null;

    /// <summary>
    /// In single-container mode the name argument is ignored and the one container is always
    /// returned.
    /// </summary>
    private BlobContainerClient Container(string name) => _singleContainer ?? _service!.GetBlobContainerClient(name);
    /// <summary>
    /// Every path is addressed as a block blob, so writes and copies through Blob always target
    /// block blobs.
    /// </summary>
    private BlockBlobClient Blob(StoragePath path) => Container(path.Container).GetBlockBlobClient(path.Key);

    /// <summary>
    /// Root formats as "/", anything else as "/container/key", e.g. container "photos" with key
    /// "raw/a.jpg" gives "/photos/raw/a.jpg".
    /// </summary>
    public string FormatPath(StoragePath path) => path.IsRoot ? "/" : "/" + path.Container + "/" + path.Key;

    public StoragePath ParsePath(string text)
    {
        // Backslashes become slashes and leading slashes are dropped, so "\photos\raw" becomes
        // "photos/raw".
        text = text.Trim().Replace('\\', '/').TrimStart('/');
        if (text.Length == 0) return StoragePath.Root;
        var slash = text.IndexOf('/');
        // Text without a further slash names a container with an empty key.
        if (slash < 0) return new StoragePath(text, string.Empty);
        var key = text[(slash + 1)..];
        // A non-empty remainder is forced to end with "/", so parsed text always names a container
        // or directory and never a file, e.g. "photos/raw" gives key "raw/".
        return new StoragePath(text[..slash],
            key.Length == 0 || key.EndsWith('/') ? key : key + "/");
    }

    /// <summary>
    /// Succeeds if the first page of one listing can be fetched; an authentication or permission
    /// failure surfaces as an exception from that request.
    /// </summary>
    public async Task TestAsync(CancellationToken ct)
    {
        await EnsureSignedInAsync(ct).ConfigureAwait(false);
        // A container-scoped client cannot list containers, so listing blobs is the check for the
        // single-container case.
        if (_singleContainer is not null)
        {
            // Nur der Container ist zugaenglich (z.B. per SAS-URL) ⇒ Berechtigung fuer Auflisten pruefen.
            await foreach (var _ in _singleContainer.GetBlobsAsync(cancellationToken: ct).AsPages(pageSizeHint: 1).ConfigureAwait(false))
                break;
            return;
        }
        // One page with a size hint of 1 is enough to prove account-level listing rights.
        await foreach (var _ in _service!.GetBlobContainersAsync(cancellationToken: ct).AsPages(pageSizeHint: 1).ConfigureAwait(false)) break;
    }

    /// <summary>
    /// Yields whole pages rather than single items, so callers can render results incrementally.
    /// </summary>
    public async IAsyncEnumerable<IReadOnlyList<StorageItem>> ListAsync(StoragePath directory,
        [EnumeratorCancellation] CancellationToken ct)
    {
        await EnsureSignedInAsync(ct).ConfigureAwait(false);
        if (directory.IsRoot)
        {
            // In single-container mode the root shows only that container, because account-level
            // listing is not available.
            if (_singleContainer is not null)
                yield return new[] { new StorageItem { Path = new StoragePath(_singleContainer.Name, string.Empty), Name = _singleContainer.Name, Type = StorageItemType.Container } };
            else
                await foreach (var page in _service!.GetBlobContainersAsync(cancellationToken: ct).AsPages(pageSizeHint: 1000).ConfigureAwait(false))
                    yield return page.Values.Select(c => new StorageItem
                    {
                        Path = new StoragePath(c.Name, string.Empty), Name = c.Name,
                        Type = StorageItemType.Container, LastModified = c.Properties.LastModified
                    }).ToList();
            yield break;
        }

        var prefix = directory.DirectoryPrefix;
        var container = Container(directory.Container);
        // The "/" delimiter returns one level only, e.g. under "raw/" the blobs raw/a.jpg and
        // raw/x/b.jpg appear as file a.jpg and directory raw/x/.
        await foreach (var page in container.GetBlobsByHierarchyAsync(traits: BlobTraits.None, states: BlobStates.None, delimiter: "/", prefix: prefix, cancellationToken: ct)
            .AsPages(pageSizeHint: 5000).ConfigureAwait(false))
        {
            var items = new List<StorageItem>(page.Values.Count);
            foreach (var h in page.Values)
            {
                if (h.IsPrefix)
                    items.Add(StorageItem.Directory(new StoragePath(directory.Container, h.Prefix)));
                else if (h.Blob.Name != prefix)   // Verzeichnis-Platzhalter
                    items.Add(ToItem(directory.Container, h.Blob));
            }
            yield return items;
        }
    }

    private static StorageItem ToItem(string container, BlobItem blob)
    {
        // Names ending in "/" are marker blobs and are typed as directories; a missing length
        // becomes 0, and the ETag loses its quotes.
        var path = new StoragePath(container, blob.Name);
        return new StorageItem
        {
            Path = path, Name = path.Name,
            Type = blob.Name.EndsWith('/') ? StorageItemType.Directory : StorageItemType.File,
            Size = blob.Properties.ContentLength ?? 0,
            LastModified = blob.Properties.LastModified,
            ETag = blob.Properties.ETag?.ToString().Trim('"'),
            ContentType = blob.Properties.ContentType,
            StorageClass = blob.Properties.AccessTier?.ToString()   // AccessTier Blob Storage (Hot/Cool/Archive)
        };
    }

    public async IAsyncEnumerable<StorageItem> ListRecursiveAsync(StoragePath directory,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // Am Wurzelknoten ist keine rekursive Auflistung möglich.
        if (directory.IsRoot)
            throw new InvalidOperationException(Loc.Get("err_select_container"));
        // A flat listing without a delimiter returns every blob below the prefix, including marker
        // blobs; it throws at the root because no single container is chosen.
        await foreach (var blob in Container(directory.Container)
            .GetBlobsAsync(traits: BlobTraits.None, states: BlobStates.None, prefix: directory.DirectoryPrefix, cancellationToken: ct).ConfigureAwait(false))
            yield return ToItem(directory.Container, blob);
    }

    public async Task<StorageItem?> GetItemAsync(StoragePath path, CancellationToken ct)
    {
        // Root has no item, and directories exist only virtually, so a directory counts as present
        // only if at least one blob lies under its prefix.
        if (path.IsRoot) return null;

        if (path.IsDirectory)
        {
            await foreach (var page in Container(path.Container)
                .GetBlobsAsync(traits: BlobTraits.None, states: BlobStates.None, prefix: path.DirectoryPrefix, cancellationToken: ct).AsPages(pageSizeHint: 1).ConfigureAwait(false))
                return page.Values.Count > 0
                    ? StorageItem.Directory(path)
                    : null;
            return null;
        }

        // A missing blob becomes null, and every other request failure propagates to the caller.
        try
        {
            var props = (await Blob(path).GetPropertiesAsync(cancellationToken: ct).ConfigureAwait(false)).Value;
            return new StorageItem
            {
                Path = path, Name = path.Name, Type = StorageItemType.File,
                Size = props.ContentLength,
                LastModified = props.LastModified,
                ETag = props.ETag.ToString().Trim('"'),
                ContentType = props.ContentType
            };
        }
        catch (RequestFailedException ex) when (ex.Status == 404)
        {
            return null;
        }
    }

    public async Task<ObjectIntegrity> GetIntegrityAsync(StoragePath path, CancellationToken ct)
    {
        // Unlike GetItemAsync, a missing blob is not caught here and surfaces as an exception.
        var props = (await Blob(path).GetPropertiesAsync(cancellationToken: ct).ConfigureAwait(false)).Value;
        // The content hash is kept only at the 16-byte length of an MD5 digest; any other length
        // or a missing hash yields null.
        return new ObjectIntegrity
        {
            Size = props.ContentLength,
            ETag = props.ETag.ToString().Trim('"'),
            // Nur eine 16-Byte-MD5-Prüfsumme übernehmen.
            ContentMd5 = props.ContentHash is { Length: 16 } ? props.ContentHash : null,
            ContentType = props.ContentType,
            LastModified = props.LastModified
        };
    }

    public async Task<IReadOnlyList<KeyValuePair<string, string>>> GetPropertiesAsync(StoragePath path, CancellationToken ct)
    {
        var props = new List<KeyValuePair<string, string>>();
        // The root returns an empty list; a directory returns only its URL.
        if (path.IsRoot) return props;

        // URL ohne Abfrageteil (keine SAS anzeigen).
        var url = path.IsDirectory
            ? Container(path.Container).Uri.GetLeftPart(UriPartial.Path) + "/" + path.Key
            : Blob(path).Uri.ToString();
        // Splitting at '?' drops a SAS query that a SAS-URL client carries in its blob URI, so the
        // shown URL never contains the signature.
        props.Add(new KeyValuePair<string, string>("URL", url.Split('?')[0]));

        if (path.IsDirectory) return props;

        // A separate properties request supplies size, timestamps, hashes, tier, encryption flag
        // and metadata; a missing blob throws here.
        var p = (await Blob(path).GetPropertiesAsync(cancellationToken: ct).ConfigureAwait(false)).Value;
        props.Add(new KeyValuePair<string, string>(Loc.Get("prop_size"), Loc.F("prop_bytes", p.ContentLength)));
        props.Add(new KeyValuePair<string, string>(Loc.Get("prop_last_modified"), p.LastModified.ToLocalTime().ToString("G")));
        props.Add(new KeyValuePair<string, string>("ETag", p.ETag.ToString().Trim('"')));
        props.Add(new KeyValuePair<string, string>("Content-Type", p.ContentType ?? "-"));
        props.Add(new KeyValuePair<string, string>("Content-MD5",
            p.ContentHash is { Length: > 0 } ? $"{Convert.ToBase64String(p.ContentHash)} ({Hashes.ToHex(p.ContentHash)})" : Loc.Get("prop_not_set")));
        props.Add(new KeyValuePair<string, string>(Loc.Get("prop_blob_type"), p.BlobType.ToString()));
        props.Add(new KeyValuePair<string, string>(Loc.Get("prop_access_tier"), p.AccessTier ?? "-"));
        props.Add(new KeyValuePair<string, string>(Loc.Get("prop_server_encrypted"), Loc.Get(p.IsServerEncrypted ? "common_yes" : "common_no")));
        // Each metadata pair becomes its own row, with a localized label built from the key.
        foreach (var kv in p.Metadata)
            props.Add(new KeyValuePair<string, string>(Loc.F("prop_metadata", kv.Key), kv.Value));
        return props;
    }

    public async Task ReadRangeAsync(StoragePath path, long offset, Memory<byte> buffer,
        Action<long>? progress, CancellationToken ct)
    {
        // An empty buffer returns without any request.
        if (buffer.Length == 0) return;
        // The range covers exactly buffer.Length bytes starting at offset, e.g. offset 100 and a
        // 50-byte buffer request bytes 100 to 149.
        var response = await Blob(path).DownloadStreamingAsync(new BlobDownloadOptions
        {
            Range = new HttpRange(offset, buffer.Length)
        }, ct).ConfigureAwait(false);
        await using var stream = response.Value.Content;
        // ReadExactlyAsync fills the whole buffer from the response stream and reports progress as
        // it goes.
        await StreamUtil.ReadExactlyAsync(stream, buffer, progress, ct).ConfigureAwait(false);
    }

    public async Task<Stream> OpenReadAsync(StoragePath path, CancellationToken ct)
    {
        // With modifications disallowed, the stream is bound to the blob's state at open time, and
        // each underlying range request fetches up to 4 MiB.
        return await Blob(path).OpenReadAsync(new BlobOpenReadOptions(false)
        {
            BufferSize = 4 * 1024 * 1024
        }, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// The upload tier and parsed metadata from the profile are handed to every writer, so all
    /// uploads share them.
    /// </summary>
    public Task<IObjectWriter> CreateWriterAsync(StoragePath path, WriteRequest request, CancellationToken ct) =>
        Task.FromResult<IObjectWriter>(new AzureBlobWriter(Blob(path), request, _uploadTier, _uploadMetadata));

    public async Task<bool> TryServerSideCopyAsync(IStorageProvider source, StoragePath sourcePath,
        StoragePath destinationPath, long size, CancellationToken ct)
    {
        // Nur innerhalb desselben Kontos — Kontoübergreifend würde SAS-URL für Quelle benötigen.
        if (source is not AzureBlobStorageProvider src || src.Identity != Identity)
            return false;
        var sourceUri = src.Blob(sourcePath).Uri;
        var dest = Blob(destinationPath);
        try
        {
            // The outer await starts the asynchronous copy, and WaitForCompletionAsync polls until
            // the service reports it finished; the configured upload tier is applied to the
            // destination.
            await (await dest.StartCopyFromUriAsync(sourceUri,
                new BlobCopyFromUriOptions { AccessTier = _uploadTier }, ct).ConfigureAwait(false))
                .WaitForCompletionAsync(ct).ConfigureAwait(false);
            return true;
        }
        catch (RequestFailedException)
        {
            // Service-side copy failures mean "not copied"; cancellation and other exceptions
            // still propagate.
            return false;
        }
    }

    public async Task DeleteAsync(IReadOnlyList<StoragePath> paths, IProgress<int>? progress, CancellationToken ct)
    {
        // Root or container paths are rejected before any blob is touched, so a mixed request
        // deletes nothing.
        if (paths.Any(p => p.IsRoot || p.IsContainer))
            throw new InvalidOperationException(Loc.Get("err_delete_container"));
        var deleted = 0;
        // Paths are streamed from Expand while up to 32 deletes run at once; DeleteIfExists makes
        // already-missing blobs a no-op and removes snapshots together with each blob.
        await Parallel.ForEachAsync(Expand(), new ParallelOptions { MaxDegreeOfParallelism = 32, CancellationToken = ct },
            async (p, token) =>
            {
                await Container(p.Container).GetBlobClient(p.Key)
                    .DeleteIfExistsAsync(DeleteSnapshotsOption.IncludeSnapshots, cancellationToken: token).ConfigureAwait(false);
                // The counter is incremented atomically across the parallel workers, so progress
                // values can arrive slightly out of order.
                progress?.Report(Interlocked.Increment(ref deleted));
            }).ConfigureAwait(false);

        // Verzeichnisse ⇒ alle enthaltenen Blobs, danach der Verzeichnis-Platzhalter.
        async IAsyncEnumerable<StoragePath> Expand()
        {
            foreach (var path in paths)
            {
                if (path.IsDirectory)
                {
                    // A directory expands to every blob below it and then to its marker; a marker
                    // that the recursive listing already returned is simply not found the second
                    // time.
                    await foreach (var item in ListRecursiveAsync(path, ct).ConfigureAwait(false))
                        yield return item.Path;
                    yield return new StoragePath(path.Container, path.DirectoryPrefix);
                }
                else
                    yield return path;
            }
        }
    }

    /// <summary>
    /// A directory is materialized as a zero-length block blob named by the "/"-terminated prefix,
    /// e.g. "raw/new/", which ListAsync later hides and ToItem types as a directory.
    /// </summary>
    public async Task CreateDirectoryAsync(StoragePath directory, CancellationToken ct) =>
        await Container(directory.Container).GetBlockBlobClient(directory.DirectoryPrefix)
            .UploadAsync(new MemoryStream(Array.Empty<byte>()), cancellationToken: ct).ConfigureAwait(false);

    public async Task CreateContainerAsync(string name, CancellationToken ct)
    {
        if (_service is null)
            throw new InvalidOperationException(Loc.Get("err_sas_no_create_container"));
        // New containers are created without public access.
        await _service.CreateBlobContainerAsync(name, PublicAccessType.None, cancellationToken: ct).ConfigureAwait(false);
    }

    // ---- Freigabe-Links -------------------------------------------------------

    /// Nutzer-Delegations-SAS (OAuth) gilt höchstens 7 Tage; sonst Obergrenze 365 Tage.
    public TimeSpan? MaxShareLinkValidity => _entra is not null ? TimeSpan.FromDays(7) : TimeSpan.FromDays(365);

    /// Blob-SAS-URL des Kontoschlüssels ⇒ „sig=“; bei OAuth ⇒ Nutzer-Delegations-SAS (siehe
    /// <see cref="ReadSasUriAsync"/>).
    public async Task<ShareLink> CreateShareLinkAsync(StoragePath path, TimeSpan validity, bool forceDownload,
        CancellationToken ct)
    {
        // Only files can be shared, and the validity must not exceed MaxShareLinkValidity, which
        // is seven days under OAuth and 365 days otherwise.
        if (path.IsRoot || path.IsDirectory)
            throw new InvalidOperationException(Loc.Get("err_share_files_only"));
        if (MaxShareLinkValidity is { } max && validity > max)
            throw new ArgumentOutOfRangeException(nameof(validity));

        var blob = Container(path.Container).GetBlobClient(path.Key);
        // This is the same condition that would make ReadSasUriAsync throw, checked before the
        // expiry is computed.
        if (!blob.CanGenerateSasUri && _entra is null)
            throw new InvalidOperationException(Loc.Get("err_sas_no_share"));

        // The expiry is absolute UTC time, e.g. a validity of two days gives now plus 48 hours,
        // and it is returned alongside the link.
        var expires = DateTimeOffset.UtcNow.Add(validity);
        // Nur bei erzwungenem Download eine Content-Disposition setzen; sonst Anzeige inline im Browser.
        string? disposition = forceDownload ? ShareLinks.AttachmentDisposition(path.Name) : null;
        return new ShareLink(await ReadSasUriAsync(blob, expires, disposition, ct).ConfigureAwait(false), expires);
    }

    // ---- Versionierung -------------------------------------------------------

    public bool SupportsVersions => true;
    public bool SupportsSnapshots => true;

    /// <summary>
    /// Alle Versionen (<see cref="BlobStates.Version"/>) und Snapshots genau dieses Blobnamens;
    /// die aktuelle Version zuerst, danach absteigend nach Änderungszeit.
    /// </summary>
    public async Task<IReadOnlyList<ObjectVersion>> ListVersionsAsync(StoragePath path, CancellationToken ct)
    {
        // Listing by prefix also returns longer names such as "a.txt.bak" for "a.txt", so only
        // exact name matches are kept below.
        var versions = new List<ObjectVersion>();
        await foreach (var blob in Container(path.Container).GetBlobsAsync(
            BlobTraits.None, BlobStates.Snapshots | BlobStates.Version, prefix: path.Key, cancellationToken: ct).ConfigureAwait(false))
        {
            if (blob.Name != path.Key)
                continue;

            var properties = blob.Properties;
            var lastModified = properties.LastModified;
            // A snapshot id is a timestamp string; when it parses, it is read as UTC and replaces
            // LastModified as the sort time, otherwise LastModified stays.
            if (blob.Snapshot is not null)
            {
                if (DateTimeOffset.TryParse(blob.Snapshot, System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.AssumeUniversal, out var creationTime))
                    lastModified = creationTime;
                versions.Add(new ObjectVersion(blob.Snapshot, ObjectVersionKind.Snapshot, lastModified,
                    properties.ContentLength ?? 0, properties.ETag?.ToString(), false, false,
                    properties.ContentHash, properties.AccessTier?.ToString()));
            }
            else
            {
                // An entry without a version id, which is the case when versioning is off, or one
                // flagged as latest counts as the current version.
                var isLatest = blob.VersionId is null || blob.IsLatestVersion == true;
                versions.Add(new ObjectVersion(blob.VersionId ?? string.Empty, ObjectVersionKind.Version, lastModified,
                    properties.ContentLength ?? 0, properties.ETag?.ToString(), isLatest, false,
                    properties.ContentHash, properties.AccessTier?.ToString()));
            }
        }
        // The current entry sorts first, then all others from newest to oldest.
        return versions.OrderByDescending(v => v.IsLatest).ThenByDescending(v => v.LastModified).ToList();
    }

    /// Adressiert das Blob zu einer Version/einem Snapshot.
    private BlobBaseClient VersionBlob(StoragePath path, ObjectVersion version)
    {
        var blob = Container(path.Container).GetBlobClient(path.Key);
        // An empty id addresses the base blob, which is the case for the id-less entry that
        // ListVersionsAsync creates.
        return version.Id.Length == 0 ? blob
            : version.Kind == ObjectVersionKind.Snapshot ? blob.WithSnapshot(version.Id)
            : blob.WithVersion(version.Id);
    }

    public async Task<Stream> OpenVersionReadAsync(StoragePath path, ObjectVersion version, CancellationToken ct)
    {
        // Reads the chosen version or snapshot with the same 4 MiB buffering as OpenReadAsync.
        return await VersionBlob(path, version).OpenReadAsync(new BlobOpenReadOptions(false)
        {
            BufferSize = 4 * 1024 * 1024
        }, ct).ConfigureAwait(false);
    }

    /// <summary>Serverseitige Kopie der alten Version bzw. des Snapshots über das aktuelle Blob (Azure hat kein echtes „Wiederherstellen“).</summary>
    public async Task RestoreVersionAsync(StoragePath path, ObjectVersion version, CancellationToken ct)
    {
        // Restoring the latest version is a no-op; otherwise the version or snapshot URI is copied
        // over the base blob, and the call waits until the copy completes.
        if (version.IsLatest)
            return;
        await (await Blob(path).StartCopyFromUriAsync(VersionBlob(path, version).Uri,
            new BlobCopyFromUriOptions { AccessTier = _uploadTier }, ct).ConfigureAwait(false))
            .WaitForCompletionAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Erstellt einen Blob-Snapshot (Momentaufnahme) des aktuellen Blob.</summary>
    public async Task CreateSnapshotAsync(StoragePath path, CancellationToken ct)
    {
        // The snapshot is taken of the base blob, not of any version.
        await Container(path.Container).GetBlobClient(path.Key)
            .CreateSnapshotAsync(cancellationToken: ct).ConfigureAwait(false);
    }

    /// <summary>
    /// key=Wert gemäß Azure-Authentifizierung:
    /// AccountKey = DefaultEndpointsProtocol… AccountKey=…;EndpointSuffix=core.windows.net
    /// (Dienstendpunkt — alle Container) bzw. SasUrl = „BlobEndpoint=&lt;nur Dienstendpunkt&gt;; SharedAccessSignature=&lt;SAS&gt;“ (Container aus URL).
    /// EntraId: Container-SAS per Nutzerdelegierung (Lesen + Auflisten) für 12 h.
    /// </summary>
    public async Task<QueryAccess> GetQueryAccessAsync(StoragePath path, CancellationToken ct)
    {
        // DuckDB erwartet eine Verbindungszeichenfolge im Format key=Wert.
        string credentials;
        switch (_profile.AzureAuth)
        {
            case AzureAuthMode.ConnectionString:
                // The stored connection string is passed on unchanged, apart from trimming.
                credentials = _profile.ConnectionString!.Trim();
                break;
            case AzureAuthMode.AccountKey:
                var account = _service!.AccountName;
                // Without a custom endpoint this yields, e.g.,
                // "DefaultEndpointsProtocol=https;AccountName=demo;AccountKey=…;EndpointSuffix=core.windows.net";
                // with one, the service URI is passed as BlobEndpoint instead.
                credentials = $"DefaultEndpointsProtocol={_service.Uri.Scheme};AccountName={account};" +
                              $"AccountKey={_profile.AccountKey!.Trim()};" +
                              (string.IsNullOrWhiteSpace(_profile.Endpoint)
                                  ? "EndpointSuffix=core.windows.net"
                                  : $"BlobEndpoint={_service.Uri}");
                break;
            case AzureAuthMode.SasUrl:
                var url = new Uri(_profile.SasUrl!.Trim());
                // The endpoint is the service root of the SAS URL, with container and query
                // removed, and the SAS is its query without the leading '?'.
                credentials = $"BlobEndpoint={ServiceEndpoint(url)};SharedAccessSignature={url.Query.TrimStart('?')}";
                break;
            // This branch covers EntraId and any other mode value; it may sign in first and then
            // signs a container SAS with the delegation key.
            default:   // EntraId
            {
                await EnsureSignedInAsync(ct).ConfigureAwait(false);
                var expires = DateTimeOffset.UtcNow.AddHours(12);
                // Read and list rights on the whole container for twelve hours, backdated five
                // minutes, which stays well within the seven-day lifetime of the delegation key.
                var sasBuilder = new BlobSasBuilder(BlobContainerSasPermissions.Read | BlobContainerSasPermissions.List, expires)
                {
                    BlobContainerName = path.Container,
                    Resource = "c",
                    StartsOn = DateTimeOffset.UtcNow.AddMinutes(-5),
                    Protocol = _service!.Uri.Scheme == Uri.UriSchemeHttps ? SasProtocol.Https : SasProtocol.HttpsAndHttp
                };
                var key = await DelegationKeyAsync(expires, ct).ConfigureAwait(false);
                credentials = $"BlobEndpoint={ServiceEndpoint(_service.Uri)};SharedAccessSignature={sasBuilder.ToSasQueryParameters(key, _service.AccountName)}";
                break;
            }
        }

        var endpoint = ServiceEndpoint(_service?.Uri ?? _singleContainer!.Uri);
        return new QueryAccess($"az://{path.Container}/{path.Key}", new AzureQueryCredentials(credentials), endpoint);
    }

    /// URL nur mit Dienstendpunkt, ohne Containerpfad oder Abfrage (für DuckDB-Endpunkt).
    private static Uri ServiceEndpoint(Uri uri) =>
        new BlobUriBuilder(uri) { BlobContainerName = string.Empty, BlobName = string.Empty, Sas = null, Query = string.Empty }.ToUri();

    public void Dispose()
    {
        // Nichts freizugeben.
    }
}
