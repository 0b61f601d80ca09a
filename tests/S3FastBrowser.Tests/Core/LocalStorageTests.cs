/*
 * Exercises LocalStorageProvider directly: listing, ranged reads and the mapping between physical
 * and storage paths. It also runs a whole-file copy through TransferEngine between two local
 * paths.
 */
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;
using S3FastBrowser.Core.Transfers;

namespace S3FastBrowser.Tests.Core;

public class LocalStorageTests
{
    private readonly LocalStorageProvider _local = new();

    [Fact]
    public async Task Lists_a_folder_and_reads_a_range_of_a_file()
    {
        var dir = TestEnvironment.NewFolder();
        Directory.CreateDirectory(Path.Combine(dir, "sub"));
        await File.WriteAllTextAsync(Path.Combine(dir, "a.txt"), "hello world");

        var items = new List<StorageItem>();
        await foreach (var batch in _local.ListAsync(LocalStorageProvider.FromPhysical(dir, true), default))
            items.AddRange(batch);

        Assert.Contains(items, i => i.Name == "sub" && i.IsDirectory);
        var file = Assert.Single(items, i => i.Name == "a.txt");
        Assert.Equal(11, file.Size);
        var buffer = new byte[5];
        // Five bytes from offset 6 of "hello world" are "world".
        await _local.ReadRangeAsync(file.Path, 6, buffer, null, default);
        Assert.Equal("world", System.Text.Encoding.ASCII.GetString(buffer));
    }

    [Fact]
    public void A_path_beside_the_home_folder_whose_name_extends_it_keeps_its_own_folder()
    {
        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // The sibling's path begins with the whole home path followed by "2", so the round trip
        // must give it back unchanged rather than treat it as inside home.
        var beside = home + "2" + Path.DirectorySeparatorChar + "a.txt";
        Assert.Equal(beside, LocalStorageProvider.ToPhysical(LocalStorageProvider.FromPhysical(beside)));
    }

    [Fact]
    public async Task Engine_copies_a_local_file_whole()
    {
        var dir = TestEnvironment.NewFolder();
        // 3 MiB plus 17 bytes, so the last chunk of any power-of-two buffer is partial, yet the
        // progress callback must still sum to exactly the file length.
        var data = new byte[3 * 1024 * 1024 + 17];
        new Random(1).NextBytes(data);
        var source = Path.Combine(dir, "in.bin");
        await File.WriteAllBytesAsync(source, data);
        var target = Path.Combine(dir, "out", "copy.bin");
        long reported = 0;

        // The out folder doesn't exist yet, so the copy must create it for the read below to
        // succeed.
        var result = await new TransferEngine(new MemoryBudget(64L * 1024 * 1024)).CopyAsync(
            _local, LocalStorageProvider.FromPhysical(source), _local, LocalStorageProvider.FromPhysical(target),
            new TransferSettings { VerifyIntegrity = true }, n => reported += n, _ => { }, default);

        Assert.NotEqual(VerificationState.Mismatch, result.Verification);
        Assert.Equal(data, await File.ReadAllBytesAsync(target));
        Assert.Equal(data.Length, reported);
    }
}
