using System.Text;
using System.Text.Json.Serialization;

namespace S3FastBrowser.Core.Models;

/// <summary>
/// A location inside a provider: the container (bucket, blob container or local volume root) and a
/// '/'-separated key below it. Directory keys end in '/'; an empty key is the container itself and
/// an empty container is the root (the list of containers).
/// </summary>
public sealed record StoragePath(string Container, string Key)
{
    public static StoragePath Root { get; } = new(string.Empty, string.Empty);

    [JsonIgnore]
    public bool IsRoot => Container.Length == 0;

    [JsonIgnore]
    public bool IsContainer => !IsRoot && Key.Length == 0;

    [JsonIgnore]
    public bool IsDirectory => IsRoot || Key.Length == 0 || Key.EndsWith('/');

    /// <summary>Last segment of the key, or the container for a container.</summary>
    [JsonIgnore]
    public string Name
    {
        get
        {
            if (Key.Length == 0) return Container;
            var trimmed = Key.TrimEnd('/');
            var slash = trimmed.LastIndexOf('/');
            return slash < 0 ? trimmed : trimmed[(slash + 1)..];
        }
    }

    /// <summary>The key as a listing prefix: "" for a container, else the key ending in '/'.</summary>
    [JsonIgnore]
    public string DirectoryPrefix => Key.Length == 0 || Key.EndsWith('/') ? Key : Key + "/";

    public StoragePath Child(string name, bool isDirectory)
    {
        if (IsRoot) return new StoragePath(name, string.Empty);
        var key = DirectoryPrefix + name.Trim('/');
        return new StoragePath(Container, isDirectory ? key + "/" : key);
    }

    [JsonIgnore]
    public StoragePath Parent
    {
        get
        {
            if (IsRoot) return this;
            if (Key.Length == 0) return Root;
            var trimmed = Key.TrimEnd('/');
            var slash = trimmed.LastIndexOf('/');
            return new StoragePath(Container, slash < 0 ? string.Empty : trimmed[..(slash + 1)]);
        }
    }

    public StoragePath AsDirectory() => IsDirectory ? this : new StoragePath(Container, Key + "/");

    /// <summary>True when this path is <paramref name="other"/> or lies below it.</summary>
    public bool IsInside(StoragePath other)
    {
        if (other.IsRoot) return true;
        if (!string.Equals(Container, other.Container, StringComparison.Ordinal)) return false;
        if (Key == other.Key) return true;
        return Key.StartsWith(other.DirectoryPrefix, StringComparison.Ordinal);
    }

    // Only the two components, so ToString does not walk Parent (the root is its own parent).
    private bool PrintMembers(StringBuilder builder)
    {
        builder.Append("Container = ").Append(Container).Append(", Key = ").Append(Key);
        return true;
    }
}
