/*
 * Wraps a StorageItem and its DriveViewModel to give the list panel its row values: a sort key,
 * size, date, type label and icon and brush keys. Container rows take their label, icon and brush
 * from the drive, directories use fixed values, and files are described by their extension and an
 * image check.
 */
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Util;

namespace S3FastBrowser.App.ViewModels;

/// <summary>A file or folder row in the list panel.</summary>
public sealed class FileItemViewModel
{
    public FileItemViewModel(StorageItem item, DriveViewModel drive, string? location = null)
    {
        Item = item;
        Drive = drive;
        Location = location ?? string.Empty;
    }

    public StorageItem Item { get; }
    public DriveViewModel Drive { get; }

    public string Name => Item.Name;
    public bool IsDirectory => Item.IsDirectory;

    /// <summary>Folders/containers are sorted before files.</summary>
    public string SortName => (IsDirectory ? "0" : "1") + Item.Name.ToLowerInvariant();

    /// <summary>
    /// Directories report -1, so in an ascending size sort they come before even empty files.
    /// </summary>
    public long Size => IsDirectory ? -1L : Item.Size;
    public string SizeText => IsDirectory ? string.Empty : Services.Format.Bytes(Item.Size);

    /// <summary>
    /// Items with no date fall back to MinValue, so they sort first in ascending order.
    /// </summary>
    public DateTimeOffset Modified => Item.LastModified ?? DateTimeOffset.MinValue;
    public string ModifiedText => Item.LastModified?.ToLocalTime().ToString("g") ?? string.Empty;

    public string TypeText => Item.Type switch
    {
        StorageItemType.Container => Drive.ContainerLabel,
        StorageItemType.Directory => Loc.Get("type_folder"),
        _ => DescribeExtension(Item.Name)
    };

    public string ETag => Item.ETag ?? string.Empty;
    public string StorageClass => Item.StorageClass ?? string.Empty;
    public string Location { get; }

    /// <summary>Icon key in the app's icon set.</summary>
    public string IconKey => Item.Type switch
    {
        StorageItemType.Container => Drive.ContainerIconKey,
        StorageItemType.Directory => "Folder",
        _ => MimeTypes.IsImage(Item.Name) ? "Image" : "File"
    };

    public string BrushKey => Item.Type switch
    {
        StorageItemType.Container => Drive.ContainerBrushKey,
        StorageItemType.Directory => "Folder",
        _ => MimeTypes.IsImage(Item.Name) ? "Image" : "File"
    };

    private static string DescribeExtension(string name)
    {
        var ext = Path.GetExtension(name);
        // For example, "photo.tar.GZ" gives ".GZ", which is trimmed to "GZ". A name with no
        // extension gets the plain file label.
        return string.IsNullOrEmpty(ext) ? Loc.Get("type_file") : Loc.F("type_file_ext", ext.TrimStart('.').ToUpperInvariant());
    }
}
