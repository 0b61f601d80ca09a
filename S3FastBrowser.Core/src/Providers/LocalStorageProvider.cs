/*
 * Maps the provider interface's storage paths onto the local file system, so local disks can be
 * browsed and used as a transfer source or target like a remote store. A StoragePath's container
 * is a volume root path and its key is the relative path with forward slashes; ToPhysical and
 * FromPhysical convert in both directions, and GetRoots supplies the volume list for both the
 * top-level listing and root matching. Listing, reading and writing all pass through ToPhysical,
 * which rejects the root path. Reads open files with full sharing, and writers check free space
 * before a new write.
 */
using System.Runtime.CompilerServices;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Query;
using S3FastBrowser.Core.Util;

namespace S3FastBrowser.Core.Providers;

/// <summary>
/// Local file system. The container level corresponds to a volume: the drive root (C:\) on Windows,
/// the home directory, / and the mounted volumes elsewhere. A drive is shown by its label and letter.
/// </summary>
public sealed class LocalStorageProvider : IStorageProvider
{
    // Hidden and system entries are skipped by default so that files like desktop.ini don't show up
    // in listings or get uploaded; the callback decides whether they are shown.
    private readonly Func<bool> _showHidden;

    /// <summary>
    /// The callback is read each time Options builds enumeration options, so a change to the
    /// hidden-files setting applies to the next listing without recreating the provider.
    /// </summary>
    public LocalStorageProvider(Func<bool> showHidden) => _showHidden = showHidden;
    /// <summary>
    /// Without a callback, hidden and system entries are always skipped.
    /// </summary>
    public LocalStorageProvider() : this(static () => false) { }

    public ProviderKind Kind => ProviderKind.Local;
    public string Identity => "local";
    public bool SupportsContainerCreation => false;

    /// <summary>
    /// Root-prefix matching in FromPhysical and EnsureFreeSpace ignores case on Windows and is
    /// exact elsewhere, matching how the file systems compare names.
    /// </summary>
    private static StringComparison PathComparison => OperatingSystem.IsWindows()
        ? StringComparison.OrdinalIgnoreCase
        : StringComparison.Ordinal;

    /// <summary>StoragePath -> absolute physical path.</summary>
    public static string ToPhysical(StoragePath path)
    {
        // The root has no physical folder; its listing of volumes comes from GetRoots in ListAsync
        // instead.
        if (path.IsRoot)
        {
            throw new InvalidOperationException(Loc.Get("err_invalid_local_path"));
        }
        // Example: container "C:\" and key "docs/a.txt" give "C:\docs\a.txt"; a directory key
        // "docs/" loses its slash and gives "C:\docs"; an empty key returns the container itself.
        var rest = path.Key.TrimEnd('/').Replace('/', Path.DirectorySeparatorChar);
        return rest.Length == 0 ? path.Container : Path.Combine(path.Container, rest);
    }

    /// <summary>Drives: label (name) and path.</summary>
    public static IReadOnlyList<(string Path, string Name)> GetRoots()
    {
        var list = new List<(string, string)>();
        if (OperatingSystem.IsWindows())
        {
            foreach (var d in DriveInfo.GetDrives())
            {
                // A drive that is not ready is skipped, since reading its volume label or root of
                // a not-ready drive throws.
                if (!d.IsReady)
                {
                    continue;
                }
                // "C:\" becomes "C:", so the display name reads like "Data (C:)".
                var letter = d.Name.TrimEnd('\\');
                // A drive without a label gets a localized name chosen by its drive type.
                var name = string.IsNullOrWhiteSpace(d.VolumeLabel)
                    ? Loc.Get(d.DriveType switch
                    {
                        DriveType.Removable => "local_removable_drive",
                        DriveType.Network => "local_network_drive",
                        _ => "local_disk",
                    })
                    : d.VolumeLabel;
                list.Add((d.RootDirectory.FullName, $"{name} ({letter})"));
            }
        }
        else
        {
            // Outside Windows: the home directory, the root and the mounted volumes.
            var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            list.Add((home, Loc.Get("local_home")));
            list.Add(("/", Loc.Get("local_system_disk")));
            // The volume scan is done only where /Volumes exists; elsewhere only home and / are
            // listed.
            if (Directory.Exists("/Volumes"))
            {
                foreach (var v in Directory.EnumerateDirectories("/Volumes"))
                {
                    // The system volume mounted at /Volumes/Macintosh HD is the same / — doesn't duplicate it.
                    if (new DirectoryInfo(v).LinkTarget == "/")
                    {
                        continue;
                    }
                    // A mounted volume is shown by its folder name.
                    list.Add((v, Path.GetFileName(v)));
                }
            }
        }
        return list;
    }

    /// <summary>Absolute path -> StoragePath (the root is the one that contains the path).</summary>
    public static StoragePath FromPhysical(string fullPath, bool directory = false)
    {
        // Normalizing first turns relative paths and "." or ".." segments into a full path, so the
        // prefix comparison against roots is meaningful.
        fullPath = Path.GetFullPath(fullPath);
        // The longest matching root wins, so a path under the home directory maps to the home
        // container rather than to "/"; with no match the volume root of the path itself is used.
        // A root matches only up to a separator, so /home/ann2 is not taken for a path in /home/ann.
        var root = GetRoots()
            .Select(r => r.Path)
            .Where(r => fullPath.StartsWith(r, PathComparison) && (fullPath.Length == r.Length
                || Path.EndsInDirectorySeparator(r) || fullPath[r.Length] == Path.DirectorySeparatorChar))
            .OrderByDescending(r => r.Length)
            .FirstOrDefault()
            ?? Path.GetPathRoot(fullPath)
            ?? "/";
        // Example: "/home/ann/docs/x" with roots "/home/ann" and "/" gives root "/home/ann" and
        // key "docs/x", or "docs/x/" when directory is true.
        var rest = fullPath[root.Length..]
            .TrimStart(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar)
            .Replace(Path.DirectorySeparatorChar, '/');
        // The trailing slash is what marks the key as a directory; an empty key stays empty and
        // means the container itself.
        if (directory && rest.Length > 0 && !rest.EndsWith('/'))
        {
            rest += "/";
        }
        return new StoragePath(root, rest);
    }

    /// <summary>
    /// The root is shown as a localized label, any other path as its native physical path.
    /// </summary>
    public string FormatPath(StoragePath path) => path.IsRoot ? Loc.Get("drive_local") : ToPhysical(path);

    public StoragePath? ParsePath(string text)
    {
        text = text.Trim();
        // The label is compared against every translation, so typing it in any language returns to
        // the volume list.
        if (text.Length == 0 || Loc.GetAll("drive_local").Any(t => t.Equals(text, StringComparison.OrdinalIgnoreCase)))
        {
            return StoragePath.Root;
        }
        // ~ — a built-in alias for the home directory in the UI; Windows doesn't understand it.
        if (text.StartsWith('~'))
        {
            // Example: "~/docs" becomes the home directory followed by "/docs".
            text = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile) + text[1..];
        }
        try
        {
            // Only existing directories parse; files, missing paths and text that makes the path
            // calls throw all yield null.
            return Directory.Exists(text) ? FromPhysical(text, directory: true) : null;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// There is no connection or credential to verify.
    /// </summary>
    public Task TestAsync(CancellationToken ct) => Task.CompletedTask;

    /// <summary>
    /// IgnoreInaccessible makes enumeration skip folders it may not read instead of failing the
    /// whole listing; an AttributesToSkip of 0 shows every entry.
    /// </summary>
    private EnumerationOptions Options(bool recursive) => new()
    {
        IgnoreInaccessible = true,
        RecurseSubdirectories = recursive,
        ReturnSpecialDirectories = false,
        AttributesToSkip = _showHidden() ? 0 : FileAttributes.Hidden | FileAttributes.System,
    };

    public async IAsyncEnumerable<IReadOnlyList<StorageItem>> ListAsync(StoragePath directory,
        [EnumeratorCancellation] CancellationToken ct)
    {
        // The root level is returned as a single batch of volumes, each a container with an empty
        // key.
        if (directory.IsRoot)
        {
            yield return GetRoots()
                .Select(r => new StorageItem
                {
                    Path = new StoragePath(r.Path, string.Empty),
                    Name = r.Name,
                    Type = StorageItemType.Container,
                })
                .ToList();
            yield break;
        }

        var physical = ToPhysical(directory);
        if (!Directory.Exists(physical))
        {
            throw new DirectoryNotFoundException(Loc.F("err_folder_not_found", physical));
        }

        var options = Options(recursive: false);
        // The blocking directory enumeration is passed with the token to StreamUtil.FromBlocking,
        // and the result is regrouped by StreamUtil.Batch with a size of 2000.
        var items = StreamUtil.FromBlocking(() => new DirectoryInfo(physical)
            .EnumerateFileSystemInfos("*", options)
            .Select(info => ToItem(directory, info)), ct);
        await foreach (var batch in StreamUtil.Batch(items, 2000, ct).ConfigureAwait(false))
        {
            yield return batch;
        }
    }

    /// <summary>
    /// EnumerateFileSystemInfos yields only DirectoryInfo and FileInfo, so anything that is not a
    /// directory can be cast to FileInfo here.
    /// </summary>
    private static StorageItem ToItem(StoragePath parent, FileSystemInfo info)
        => info switch
        {
            DirectoryInfo => StorageItem.Directory(parent.Child(info.Name, isDirectory: true), info.LastWriteTime),
            _ => new StorageItem
            {
                Path = parent.Child(info.Name, isDirectory: false),
                Name = info.Name,
                Type = StorageItemType.File,
                Size = ((FileInfo)info).Length,
                LastModified = info.LastWriteTime,
            },
        };

    /// <summary>
    /// Yields files and empty directories only; a non-empty directory is implied by the keys of
    /// what it contains, and empty ones are listed so they are not lost.
    /// </summary>
    public async IAsyncEnumerable<StorageItem> ListRecursiveAsync(StoragePath directory,
        [EnumeratorCancellation] CancellationToken ct)
    {
        var physical = ToPhysical(directory);
        var options = Options(recursive: true);
        var prefix = directory.DirectoryPrefix;
        var items = StreamUtil.FromBlocking(() => new DirectoryInfo(physical)
            .EnumerateFileSystemInfos("*", options)
            .Where(info => info is FileInfo || IsEmptyDirectory(info))
            .Select(info =>
            {
                // Example: physical "C:\data" and entry "C:\data\a\b.txt" give "a/b.txt", which is
                // appended to the directory's prefix to form the full key.
                var childKey = Path.GetRelativePath(physical, info.FullName).Replace(Path.DirectorySeparatorChar, '/');
                var isDir = info is DirectoryInfo;
                var child = new StoragePath(directory.Container, prefix + childKey + (isDir ? "/" : string.Empty));
                return isDir
                    ? StorageItem.Directory(child, info.LastWriteTime)
                    : new StorageItem
                    {
                        Path = child,
                        Name = info.Name,
                        Type = StorageItemType.File,
                        Size = ((FileInfo)info).Length,
                        LastModified = info.LastWriteTime,
                    };
            }), ct);
        await foreach (var item in items.ConfigureAwait(false))
        {
            yield return item;
        }
    }

    /// <summary>
    /// A directory that cannot be read counts as not empty, so it is left out rather than failing
    /// the recursive walk.
    /// </summary>
    private static bool IsEmptyDirectory(FileSystemInfo info)
    {
        try
        {
            return info is DirectoryInfo dir && !dir.EnumerateFileSystemInfos().Any();
        }
        catch
        {
            return false;
        }
    }

    public Task<StorageItem?> GetItemAsync(StoragePath path, CancellationToken ct)
    {
        // The root is not an item, so it reports null.
        if (path.IsRoot)
        {
            return Task.FromResult<StorageItem?>(null);
        }
        var physical = ToPhysical(path);
        // Whether to look for a folder or a file is decided by the path's directory flag, not by
        // the disk; a directory path naming a file returns null, and so does the reverse.
        if (path.IsDirectory)
        {
            return Task.FromResult(Directory.Exists(physical)
                ? StorageItem.Directory(path, Directory.GetLastWriteTime(physical))
                : null);
        }
        var info = new FileInfo(physical);
        return Task.FromResult<StorageItem?>(!info.Exists ? null : new StorageItem
        {
            Path = path,
            Name = info.Name,
            Type = StorageItemType.File,
            Size = info.Length,
            LastModified = info.LastWriteTime,
        });
    }

    // No hash for local files: only size, content type and modification time are reported.
    public Task<ObjectIntegrity> GetIntegrityAsync(StoragePath path, CancellationToken ct)
    {
        // A missing file throws here rather than returning null as GetItemAsync does.
        var info = new FileInfo(ToPhysical(path));
        if (!info.Exists)
        {
            throw new FileNotFoundException(Loc.Get("err_file_not_found"), info.FullName);
        }
        return Task.FromResult(new ObjectIntegrity
        {
            Size = info.Length,
            ContentType = MimeTypes.FromName(info.Name),
            LastModified = info.LastWriteTime,
        });
    }

    /// <summary>
    /// The path is always reported; size, dates, attributes and type are added only for an existing
    /// file, dates only for an existing folder, and a missing path gets the path alone.
    /// </summary>
    public Task<IReadOnlyList<KeyValuePair<string, string>>> GetPropertiesAsync(StoragePath path, CancellationToken ct)
    {
        var physical = ToPhysical(path);
        var props = new List<KeyValuePair<string, string>>
        {
            new(Loc.Get("prop_path"), physical),
        };
        if (File.Exists(physical))
        {
            var info = new FileInfo(physical);
            props.Add(new(Loc.Get("prop_size"), Loc.F("prop_bytes", info.Length)));
            props.Add(new(Loc.Get("prop_created"), info.CreationTime.ToString("G")));
            props.Add(new(Loc.Get("prop_modified"), info.LastWriteTime.ToString("G")));
            props.Add(new(Loc.Get("prop_attributes"), info.Attributes.ToString()));
            props.Add(new(Loc.Get("prop_type"), MimeTypes.FromName(info.Name)));
        }
        else if (Directory.Exists(physical))
        {
            var info = new DirectoryInfo(physical);
            props.Add(new(Loc.Get("prop_created"), info.CreationTime.ToString("G")));
            props.Add(new(Loc.Get("prop_modified"), info.LastWriteTime.ToString("G")));
        }
        return Task.FromResult<IReadOnlyList<KeyValuePair<string, string>>>(props);
    }

    /// <summary>
    /// Fills the whole buffer from the given offset or throws; progress receives the size of each
    /// chunk read, not a running total.
    /// </summary>
    public async Task ReadRangeAsync(StoragePath path, long offset, Memory<byte> buffer, Action<long>? progress, CancellationToken ct)
    {
        // FileShare — never exclusive: the file scanner or the other program must not block the download.
        if (buffer.Length == 0)
        {
            // A zero-length request returns before the file is opened, so a missing file is not
            // detected in that case.
            return;
        }
        using var handle = File.OpenHandle(ToPhysical(path), FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.Asynchronous);
        var total = 0;
        while (total < buffer.Length)
        {
            // Each read is positional at offset plus the bytes already read, so no stream position
            // is shared across reads.
            var read = await RandomAccess.ReadAsync(handle, buffer[total..], offset + total, ct).ConfigureAwait(false);
            if (read == 0)
            {
                // The file got shorter while it was being read.
                throw new EndOfStreamException(Loc.Get("err_file_changed"));
            }
            total += read;
            progress?.Invoke(read);
        }
    }

    /// <summary>
    /// The stream uses a 1 MB buffer and a sequential-scan hint, and shares the file like
    /// ReadRangeAsync does.
    /// </summary>
    public Task<Stream> OpenReadAsync(StoragePath path, CancellationToken ct)
        => Task.FromResult<Stream>(new FileStream(ToPhysical(path), FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 1024 * 1024,
            FileOptions.SequentialScan | FileOptions.Asynchronous));

    /// <summary>
    /// Parent folders are created first; the free-space check is skipped only when resuming and a
    /// partial file already exists, since that file already holds its space.
    /// </summary>
    public Task<IObjectWriter> CreateWriterAsync(StoragePath path, WriteRequest request, CancellationToken ct)
    {
        var physical = ToPhysical(path);
        Directory.CreateDirectory(Path.GetDirectoryName(physical)!);
        if (!request.Resume || !File.Exists(physical + PartialSuffix))
        {
            EnsureFreeSpace(physical, request.Size);
        }
        return Task.FromResult<IObjectWriter>(new LocalFileWriter(physical, request));
    }

    /// <summary>
    /// Appended to the target path to name the partial file whose presence decides whether a resume
    /// skips the space check.
    /// </summary>
    internal const string PartialSuffix = ".s3fb-partial";

    private static void EnsureFreeSpace(string file, long size)
    {
        // The drive with the longest root that prefixes the file is the most specific mount, so
        // its free space is the one that counts.
        var drive = DriveInfo.GetDrives()
            .Where(d => d.IsReady && file.StartsWith(d.RootDirectory.FullName, PathComparison))
            .MaxBy(d => d.RootDirectory.FullName.Length);
        // If no drive matches, the write goes ahead unchecked.
        if (drive is null)
        {
            return;
        }
        var partial = file + PartialSuffix;
        // A leftover partial file is removed before measuring, because this is a fresh write, not
        // a resume, and its space becomes free.
        if (File.Exists(partial))
        {
            File.Delete(partial);
        }
        // An existing target will be replaced, so its length counts as available. Example: 1 GB
        // free and an existing 2 GB file allow a 2.5 GB write, since 3 GB is available.
        var replaced = File.Exists(file) ? new FileInfo(file).Length : 0;
        var available = drive.AvailableFreeSpace + replaced;
        if (available < size)
        {
            // Example: 1,610,612,736 bytes shows as "1.5 GB".
            static string Gb(long bytes) => $"{bytes / 1_073_741_824.0:N1} GB";
            throw new IOException(Loc.F("err_no_space", drive.Name, Gb(size), Gb(available)));
        }
    }

    public async Task<bool> TryServerSideCopyAsync(IStorageProvider source, StoragePath sourcePath,
        StoragePath destinationPath, long size, CancellationToken ct)
    {
        // Only a copy between local paths is done here; for any other source this returns false.
        if (source is not LocalStorageProvider)
        {
            return false;
        }
        var destination = ToPhysical(destinationPath);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // The token only prevents the copy from starting; File.Copy itself is not cancelled once
        // running, and it overwrites an existing target.
        await Task.Run(() => File.Copy(ToPhysical(sourcePath), destination, overwrite: true), ct).ConfigureAwait(false);
        return true;
    }

    public Task DeleteAsync(IReadOnlyList<StoragePath> paths, IProgress<int>? progress, CancellationToken ct)
        => Task.Run(() =>
        {
            var done = 0;
            foreach (var path in paths)
            {
                ct.ThrowIfCancellationRequested();
                // Volumes are never deleted; the exception stops the loop, and paths deleted
                // before it stay deleted.
                if (path.IsRoot || path.IsContainer)
                {
                    throw new InvalidOperationException(Loc.Get("err_delete_drive"));
                }
                var physical = ToPhysical(path);
                // A path that no longer exists is skipped but still counted in the progress.
                if (Directory.Exists(physical))
                {
                    Directory.Delete(physical, recursive: true);
                }
                else if (File.Exists(physical))
                {
                    File.Delete(physical);
                }
                progress?.Report(++done);
            }
        }, ct);

    /// <summary>
    /// Removes empty folders under the directory and then the directory itself if it has become
    /// empty; non-empty folders are left in place.
    /// </summary>
    public static void DeleteEmptyDirectories(StoragePath directory)
    {
        var physical = ToPhysical(directory);
        if (!Directory.Exists(physical))
        {
            return;
        }
        // Depth first — the parents become empty after the children.
        foreach (var path in Directory.EnumerateDirectories(physical, "*", SearchOption.AllDirectories)
            .OrderByDescending(d => d.Length))
        {
            // Sorting by descending length puts every child before its parent, because a child's
            // path is always longer. Example: "C:\a\b" is checked before "C:\a", so "C:\a" can be
            // empty once "C:\a\b" is gone.
            if (!Directory.EnumerateFileSystemEntries(path).Any())
            {
                Directory.Delete(path);
            }
        }
        if (!Directory.EnumerateFileSystemEntries(physical).Any())
        {
            Directory.Delete(physical);
        }
    }

    public Task CreateDirectoryAsync(StoragePath directory, CancellationToken ct)
    {
        // Missing intermediate folders are created, and an existing folder is not an error.
        Directory.CreateDirectory(ToPhysical(directory));
        return Task.CompletedTask;
    }

    public Task CreateContainerAsync(string name, CancellationToken ct)
        => throw new NotSupportedException(Loc.Get("err_create_drive"));

    /// <summary>
    /// Null because local files cannot be shared by link.
    /// </summary>
    public TimeSpan? MaxShareLinkValidity => null;
    public Task<ShareLink> CreateShareLinkAsync(StoragePath path, TimeSpan validity, bool forceDownload, CancellationToken ct)
        => throw new NotSupportedException(Loc.Get("err_share_local"));

    // The local disk keeps no versions or snapshots.
    public bool SupportsVersions => false;
    public bool SupportsSnapshots => false;
    public Task<IReadOnlyList<ObjectVersion>> ListVersionsAsync(StoragePath path, CancellationToken ct) => throw new NotSupportedException();
    public Task<Stream> OpenVersionReadAsync(StoragePath path, ObjectVersion version, CancellationToken ct) => throw new NotSupportedException();
    public Task RestoreVersionAsync(StoragePath path, ObjectVersion version, CancellationToken ct) => throw new NotSupportedException();
    public Task CreateSnapshotAsync(StoragePath path, CancellationToken ct) => throw new NotSupportedException();

    // Local files are queried by their physical path with forward slashes, without credentials.
    public Task<QueryAccess> GetQueryAccessAsync(StoragePath path, CancellationToken ct)
        => Task.FromResult(new QueryAccess(ToPhysical(path).Replace('\\', '/'), null, null));

    /// <summary>
    /// Holds no handles or connections, so there is nothing to release.
    /// </summary>
    public void Dispose()
    {
    }
}
