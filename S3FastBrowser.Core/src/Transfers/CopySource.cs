using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;

namespace S3FastBrowser.Core.Transfers;

/// <summary>One selected file or folder to copy, with the drive it comes from.</summary>
public sealed record CopySource(IStorageProvider Provider, string DriveName, StorageItem Item, string DriveId);
