using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Models;

namespace S3FastBrowser.Core.Providers;

/// <summary>Creates the provider for a connection profile. One place decides which backends exist.</summary>
public static class ProviderFactory
{
    /// <summary>
    /// Any kind without a case here throws NotSupportedException, so a new backend needs its own
    /// arm.
    /// </summary>
    public static IStorageProvider Create(ConnectionProfile profile) => profile.Kind switch
    {
        ProviderKind.S3 => new S3StorageProvider(profile),
        ProviderKind.AzureBlob => new AzureBlobStorageProvider(profile),
        _ => throw new NotSupportedException(Loc.F("err_unsupported_kind", profile.Kind))
    };
}
