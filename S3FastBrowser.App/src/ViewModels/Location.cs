/*
 * Pairs a drive view model with a storage path as one location value.
 */
using S3FastBrowser.Core.Models;
using StoragePath = S3FastBrowser.Core.Models.StoragePath;

namespace S3FastBrowser.App.ViewModels;

/// <summary>
/// Record equality compares both Drive and Path.
/// </summary>
public sealed record Location(DriveViewModel Drive, StoragePath Path);
