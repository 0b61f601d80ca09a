/*
 * Picks a multipart part size for an object so the part count stays within the destination
 * provider's limit and the size within its cap. Choose first reuses a compatible source part size
 * to keep the same layout, otherwise it grows the preferred size (at least 5 MiB) to fit the
 * limit; Count gives the resulting number of parts.
 */
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;

namespace S3FastBrowser.Core.Util;

public static class PartSizing
{
    public const long MB = 1024 * 1024;
    public const long MinPartSize = 5 * MB;

    private const int MaxS3Parts = 9500, MaxAzureBlocks = 49_000;
    private const long MaxS3PartSize = 5 * 1024 * MB, MaxAzureBlockSize = 4_194_304_000L;
    private const long MaxReusedSourcePartSize = 512 * MB;

    public static long Choose(long size, long preferred, ProviderKind destination, ObjectIntegrity? source = null)
    {
        // Reuse the source's part size when it is compatible, so the part layout matches the source.
        if (source?.PartSize is { } sourcePart and >= MinPartSize and <= MaxReusedSourcePartSize &&
            source.PartCount is > 1 and var sourceParts &&
            Count(size, sourcePart) == sourceParts && Count(size, sourcePart) <= MaxParts(destination))
            return sourcePart;

        long part = Math.Max(preferred, MinPartSize);
        int max = MaxParts(destination);
        // Ceiling division gives the smallest size that fits in max parts: a 100,000 MiB object to
        // S3 needs 11,037,643 bytes, above an 8 MiB preferred, so part becomes 11 MiB.
        long needed = (size + max - 1) / max;
        if (needed > part) part = (needed + MB - 1) / MB * MB;  // grow once, rounded UP to a whole MiB
        return destination switch
        {
            ProviderKind.S3 => Math.Min(part, MaxS3PartSize),
            ProviderKind.AzureBlob => Math.Min(part, MaxAzureBlockSize),
            _ => part
        };
    }

    /// <summary>
    /// An empty object still counts as one part.
    /// </summary>
    public static int Count(long size, long partSize) => size == 0 ? 1 : (int)((size + partSize - 1) / partSize);

    private static int MaxParts(ProviderKind kind) => kind switch
    {
        ProviderKind.S3 => MaxS3Parts,
        ProviderKind.AzureBlob => MaxAzureBlocks,
        _ => int.MaxValue
    };
}
