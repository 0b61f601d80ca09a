using Amazon.S3;
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;
using S3FastBrowser.Core.Transfers;

namespace S3FastBrowser.Tests.Cloud;

/// <summary>
/// Providers for the local test hosts (moto's S3 server, Azurite) built as the program builds them,
/// and the queue helpers the transfer tests share.
/// </summary>
internal static class CloudHosts
{
    public static readonly LocalStorageProvider Local = new();

    private static string Require(string name) => Environment.GetEnvironmentVariable(name) is { Length: > 0 } value ? value
        : throw new InvalidOperationException($"{name} is not set: run the cloud tests through tests/run-tests.sh or set it by hand.");

    public static ConnectionProfile S3Profile() => new()
    {
        Name = "moto", Kind = ProviderKind.S3, Endpoint = Require("S3FB_TEST_S3_ENDPOINT"), Region = "us-east-1",
        AccessKey = "test", SecretKey = "test", ForcePathStyle = true,
    };

    /// <summary>An SDK client on moto, for what the program does not do itself (versioning, open uploads).</summary>
    public static AmazonS3Client S3Client() => new("test", "test", new AmazonS3Config { ServiceURL = S3Profile().Endpoint, ForcePathStyle = true, AuthenticationRegion = "us-east-1" });

    public static ConnectionProfile AzureProfile() => new()
    {
        Name = "azurite", Kind = ProviderKind.AzureBlob, AzureAuth = AzureAuthMode.ConnectionString,
        ConnectionString = Require("S3FB_TEST_AZURE_CONNECTION"),
    };

    /// <summary>A provider of the given kind ("s3" or "azure") and a new, empty bucket or container on it.</summary>
    public static async Task<(IStorageProvider Provider, StoragePath Root)> CreateAsync(string kind)
    {
        var provider = ProviderFactory.Create(kind == "s3" ? S3Profile() : AzureProfile());
        var name = "t" + Guid.NewGuid().ToString("N");
        await provider.CreateContainerAsync(name);
        return (provider, new StoragePath(name, string.Empty));
    }

    /// <summary>A local file of <paramref name="size"/> random bytes.</summary>
    public static byte[] WriteFile(string path, int size, int seed = 1)
    {
        var data = new byte[size];
        new Random(seed).NextBytes(data);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, data);
        return data;
    }

    public static async Task<StorageItem> LocalItem(string path)
        => (await Local.GetItemAsync(LocalStorageProvider.FromPhysical(path, Directory.Exists(path)), default))!;

    public static CopySource Source(IStorageProvider provider, StorageItem item)
        => new(provider, provider.Kind.ToString(), item, provider.Identity);

    public static async Task<byte[]> ReadAll(IStorageProvider provider, StoragePath path)
    {
        await using var stream = await provider.OpenReadAsync(path, default);
        using var copy = new MemoryStream();
        await stream.CopyToAsync(copy);
        return copy.ToArray();
    }

    /// <summary>Queues the copy as the main window does and returns the jobs it queued.</summary>
    public static async Task<List<TransferJob>> EnqueueAsync(TransferManager manager, IEnumerable<CopySource> sources,
        IStorageProvider destination, StoragePath directory, bool move = false, ConflictMode conflict = ConflictMode.Overwrite)
    {
        var jobs = new List<TransferJob>();
        Action<TransferJob> add = jobs.Add;
        manager.JobAdded += add;
        try { await manager.EnqueueCopyAsync(sources.ToList(), destination, destination.Kind.ToString(), directory, move, conflict, null, default, destination.Identity); }
        finally { manager.JobAdded -= add; }
        return jobs;
    }

    /// <summary>Queues the copy and waits for every job to finish.</summary>
    public static async Task<List<TransferJob>> CopyAsync(TransferManager manager, IEnumerable<CopySource> sources,
        IStorageProvider destination, StoragePath directory, bool move = false, ConflictMode conflict = ConflictMode.Overwrite)
    {
        var jobs = await EnqueueAsync(manager, sources, destination, directory, move, conflict);
        await WaitAsync(jobs);
        return jobs;
    }

    /// <summary>Waits until every job is in one of <paramref name="states"/> (by default: finished).</summary>
    public static Task WaitAsync(IEnumerable<TransferJob> jobs, params TransferState[] states) =>
        TestEnvironment.Until(() => jobs.All(j => states.Length == 0 ? j.IsFinished : states.Contains(j.State)),
            () => string.Join("; ", jobs.Select(j => $"{j.Name}: {j.State} {j.Error}")));
}
