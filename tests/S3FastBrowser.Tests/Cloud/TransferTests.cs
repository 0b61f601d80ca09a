/*
 * Runs the transfer queue end to end against moto's S3 server and Azurite. Each test makes a new
 * bucket or container with CreateAsync and writes local files. It queues copies through CopyAsync
 * or EnqueueAsync, waits for the jobs, and checks their state, verification and the bytes read
 * back. The pause, cancel, store and restart tests share PausedUploadAsync, which catches a
 * throttled upload once its checkpoint holds a part. S3-only checks count open multipart uploads
 * through the SDK client.
 */
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;
using S3FastBrowser.Core.Transfers;
using static S3FastBrowser.Tests.Cloud.CloudHosts;

namespace S3FastBrowser.Tests.Cloud;

/// <summary>The transfer queue against moto and Azurite; one class, so the tests share transfers.json one at a time.</summary>
public class TransferTests
{
    private const int MB = 1024 * 1024;

    /// <summary>
    /// Parts are 5 MiB with two sent at once, so a 12 MiB file splits into parts of 5, 5 and 2 MiB
    /// (three parts), while every file of LocalTree fits in one part. The tests pass a limit of 4
    /// when they must catch an upload mid-transfer and keep 0 otherwise.
    /// </summary>
    private static TransferSettings Settings(double limitMBps = 0) =>
        new() { PartSizeMB = 5, ParallelParts = 2, MaxBufferMemoryMB = 64, BandwidthLimitMBps = limitMBps };

    /// <summary>Local files a.bin, b.bin and folder dir/ (c.txt, deep/d.bin).</summary>
    private static string LocalTree()
    {
        var dir = TestEnvironment.NewFolder();
        // Each file gets its own seed (a.bin the default 1), so no two hold the same bytes, and a
        // file written under another's name fails AssertSameTree.
        WriteFile(Path.Combine(dir, "a.bin"), 1000);
        WriteFile(Path.Combine(dir, "b.bin"), 300_000, 2);
        WriteFile(Path.Combine(dir, "dir", "deep", "d.bin"), 70_000, 3);
        File.WriteAllText(Path.Combine(dir, "dir", "c.txt"), "hello");
        return dir;
    }

    private static void AssertSameTree(string expected, string actual)
    {
        // Compares the sorted relative paths of files only, so empty folders are not checked, and
        // then the bytes of each file; a missing or extra file fails the list comparison before
        // any content is read.
        var files = Directory.GetFiles(expected, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(expected, f)).Order().ToList();
        Assert.Equal(files, Directory.GetFiles(actual, "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(actual, f)).Order());
        foreach (var f in files) Assert.Equal(File.ReadAllBytes(Path.Combine(expected, f)), File.ReadAllBytes(Path.Combine(actual, f)));
    }

    /// <summary>Ids of the multipart uploads still open in the bucket.</summary>
    private static async Task<List<string>> PendingUploads(string bucket)
    {
        using var client = S3Client();
        // A null upload list becomes an empty one, so a bucket with nothing open gives zero ids.
        return (await client.ListMultipartUploadsAsync(bucket)).MultipartUploads?.Select(u => u.UploadId).ToList() ?? [];
    }

    [Theory]
    [InlineData("s3")]
    [InlineData("azure")]
    public async Task Uploads_files_and_a_folder_and_downloads_them_back(string kind)
    {
        var (cloud, root) = await CreateAsync(kind);
        var manager = new TransferManager(() => Settings());
        var dir = LocalTree();

        var sources = new List<CopySource>();
        // The folder goes in as a single source; the queue makes one job per file inside it, as
        // the S3-to-Azure test counts, and every job must end completed and verified.
        foreach (var name in new[] { "a.bin", "b.bin", "dir" }) sources.Add(Source(Local, await LocalItem(Path.Combine(dir, name))));
        var up = await CopyAsync(manager, sources, cloud, root);
        Assert.All(up, j => Assert.Equal((TransferState.Completed, VerificationState.Verified), (j.State, j.Verification)));

        var listed = new List<StorageItem>();
        // Only the top level of the root is gathered (a.bin, b.bin and the dir folder); copying
        // the folder item brings its nested files back with it, so AssertSameTree can match the
        // whole tree.
        await foreach (var batch in cloud.ListAsync(root, default)) listed.AddRange(batch);
        var back = TestEnvironment.NewFolder();
        var down = await CopyAsync(manager, listed.Select(i => Source(cloud, i)), Local, LocalStorageProvider.FromPhysical(back, true));
        Assert.All(down, j => Assert.Equal((TransferState.Completed, VerificationState.Verified), (j.State, j.Verification)));
        AssertSameTree(dir, back);
    }

    [Fact]
    public async Task Copies_a_folder_from_S3_to_Azure()
    {
        var (s3, bucket) = await CreateAsync("s3");
        var (azure, container) = await CreateAsync("azure");
        var manager = new TransferManager(() => Settings());
        var dir = LocalTree();
        await CopyAsync(manager, [Source(Local, await LocalItem(Path.Combine(dir, "dir")))], s3, bucket);

        // The source folder is made with StorageItem.Directory from a path rather than listed, and
        // it lands under copied/ by its own name, hence the copied/dir/ keys read below.
        var jobs = await CopyAsync(manager, [Source(s3, StorageItem.Directory(bucket.Child("dir", true)))], azure, container.Child("copied", true));

        // One job each for c.txt and deep/d.bin; the folders themselves make no job.
        Assert.Equal(2, jobs.Count);
        Assert.All(jobs, j => Assert.Equal(TransferState.Completed, j.State));
        Assert.Equal("hello"u8.ToArray(), await ReadAll(azure, container.Child("copied/dir/c.txt", false)));
        Assert.Equal(File.ReadAllBytes(Path.Combine(dir, "dir", "deep", "d.bin")), await ReadAll(azure, container.Child("copied/dir/deep/d.bin", false)));
    }

    [Fact]
    public async Task Moves_a_file_between_folders_of_a_bucket()
    {
        var (s3, bucket) = await CreateAsync("s3");
        var manager = new TransferManager(() => Settings());
        var file = Path.Combine(TestEnvironment.NewFolder(), "x.bin");
        var data = WriteFile(file, 50_000);
        await CopyAsync(manager, [Source(Local, await LocalItem(file))], s3, bucket.Child("from", true));
        var from = bucket.Child("from/x.bin", false);

        // A move within one bucket: besides the copy, the source key must be gone afterwards,
        // which GetItemAsync returning null shows.
        var job = Assert.Single(await CopyAsync(manager, [Source(s3, (await s3.GetItemAsync(from))!)], s3, bucket.Child("to", true), move: true));

        Assert.Equal(TransferState.Completed, job.State);
        Assert.Null(await s3.GetItemAsync(from));
        Assert.Equal(data, await ReadAll(s3, bucket.Child("to/x.bin", false)));
    }

    [Theory]
    [InlineData("s3")]
    [InlineData("azure")]
    public async Task A_file_larger_than_the_part_size_goes_multipart_and_verifies(string kind)
    {
        var (cloud, root) = await CreateAsync(kind);
        var manager = new TransferManager(() => Settings());
        var file = Path.Combine(TestEnvironment.NewFolder(), "big.bin");
        var data = WriteFile(file, 12 * MB);

        var job = Assert.Single(await CopyAsync(manager, [Source(Local, await LocalItem(file))], cloud, root));

        Assert.Equal(TransferState.Completed, job.State);
        Assert.Equal(VerificationState.Verified, job.Verification);
        var back = TestEnvironment.NewFolder();
        var down = Assert.Single(await CopyAsync(manager, [Source(cloud, (await cloud.GetItemAsync(root.Child("big.bin", false)))!)], Local, LocalStorageProvider.FromPhysical(back, true)));
        Assert.Equal(VerificationState.Verified, down.Verification);
        Assert.Equal(data, File.ReadAllBytes(Path.Combine(back, "big.bin")));
        // The part layout is checked on S3 only: 12 MiB in 5 MiB parts must report 3 parts and an
        // exact part size of 5 MiB.
        if (kind != "s3") return;
        var integrity = await cloud.GetIntegrityAsync(root.Child("big.bin", false), default);
        Assert.Equal(3, integrity.PartCount);
        Assert.True(integrity.PartSizeIsExact);
        Assert.Equal(5L * MB, integrity.PartSize);
    }

    /// <summary>Starts a throttled 12 MiB upload (3 parts) and pauses it once its first part is sent.</summary>
    private static async Task<(TransferJob Job, byte[] Data)> PausedUploadAsync(TransferManager manager, IStorageProvider s3, StoragePath bucket, bool pause = true)
    {
        var file = Path.Combine(TestEnvironment.NewFolder(), "big.bin");
        var data = WriteFile(file, 12 * MB);
        var job = Assert.Single(await EnqueueAsync(manager, [Source(Local, await LocalItem(file))], s3, bucket));
        // Polls the checkpoint until at least one part is recorded; at the 4 MB/s limit the
        // callers set, the 12 MiB upload takes about three seconds, leaving time to catch it.
        await TestEnvironment.Until(() => job.Checkpoint is { } c && PartsOf(c) > 0, () => "no part was sent");
        // With pause false the job comes back still running, for the tests that cancel or watch it
        // mid-transfer.
        if (!pause) return (job, data);
        manager.Pause(job);
        await WaitAsync([job], TransferState.Paused);
        Assert.NotEmpty(job.Checkpoint!.Parts);
        return (job, data);
    }

    /// <summary>
    /// Counts under a lock on the checkpoint, as the upload is still running and may add parts
    /// while the test polls.
    /// </summary>
    private static int PartsOf(TransferCheckpoint checkpoint) { lock (checkpoint) return checkpoint.Parts.Count; }

    [Theory]
    [InlineData("s3")]
    [InlineData("azure")]
    public async Task A_paused_upload_resumes_from_its_checkpoint(string kind)
    {
        var (cloud, root) = await CreateAsync(kind);
        // The manager gets its settings through the lambda, which returns this one object, so
        // clearing the limit below reaches the upload whenever the settings are read again.
        var settings = Settings(limitMBps: 4);
        var manager = new TransferManager(() => settings);
        var (job, data) = await PausedUploadAsync(manager, cloud, root);
        // On S3 the checkpoint's resume token must be the id of the single multipart upload the
        // pause left open.
        if (kind == "s3") Assert.Equal(job.Checkpoint!.ResumeToken, Assert.Single(await PendingUploads(root.Container)));

        settings.BandwidthLimitMBps = 0;
        manager.Resume(job);
        await WaitAsync([job]);

        Assert.Equal(TransferState.Completed, job.State);
        Assert.Equal(VerificationState.Verified, job.Verification);
        if (kind == "s3") Assert.Empty(await PendingUploads(root.Container)); // the same upload was completed, none left open
        Assert.Equal(data, await ReadAll(cloud, root.Child("big.bin", false)));
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task A_canceled_upload_leaves_nothing_behind(bool paused)
    {
        var (s3, bucket) = await CreateAsync("s3");
        var manager = new TransferManager(() => Settings(limitMBps: 4));
        // Runs once with the job paused and once while it is still sending; either way cancel must
        // end in Canceled with no object and, in the end, no open upload.
        var (job, _) = await PausedUploadAsync(manager, s3, bucket, pause: paused);

        manager.Cancel(job);
        await WaitAsync([job]);

        Assert.Equal(TransferState.Canceled, job.State);
        Assert.Null(await s3.GetItemAsync(bucket.Child("big.bin", false)));
        // Polls at most 100 times, 50 ms apart (about five seconds), and fails if an upload id is
        // still listed after that.
        for (var i = 0; (await PendingUploads(bucket.Container)).Count > 0; i++) // a paused job's upload is aborted in the background
        {
            Assert.True(i < 100, "the multipart upload was not aborted");
            await Task.Delay(50);
        }
    }

    [Fact]
    public async Task A_finished_job_is_no_longer_in_the_saved_store()
    {
        var (s3, bucket) = await CreateAsync("s3");
        var manager = new TransferManager(() => Settings(limitMBps: 4));
        var (job, _) = await PausedUploadAsync(manager, s3, bucket, pause: false);
        Assert.Contains(TransferStore.Load(), r => r.Id == job.Id); // saved at its first checkpoint

        await WaitAsync([job]);

        Assert.Equal(TransferState.Completed, job.State);
        // The record's removal is polled for with Until rather than read once right after the job
        // completes.
        await TestEnvironment.Until(() => TransferStore.Load().All(r => r.Id != job.Id), () => "the finished job is still saved");
    }

    [Fact]
    public async Task Conflict_mode_skip_leaves_an_existing_file_alone()
    {
        var (azure, container) = await CreateAsync("azure");
        var manager = new TransferManager(() => Settings());
        var file = Path.Combine(TestEnvironment.NewFolder(), "x.txt");
        File.WriteAllText(file, "first");
        await CopyAsync(manager, [Source(Local, await LocalItem(file))], azure, container);
        File.WriteAllText(file, "second");

        // With Skip, the second upload of the changed file must end as Skipped and leave the first
        // text in place.
        var job = Assert.Single(await CopyAsync(manager, [Source(Local, await LocalItem(file))], azure, container, conflict: ConflictMode.Skip));

        Assert.Equal(TransferState.Skipped, job.State);
        Assert.Equal("first"u8.ToArray(), await ReadAll(azure, container.Child("x.txt", false)));
    }

    [Fact]
    public async Task An_unfinished_upload_comes_back_after_a_restart()
    {
        var (s3, bucket) = await CreateAsync("s3");
        var manager = new TransferManager(() => Settings(limitMBps: 4));
        var (job, data) = await PausedUploadAsync(manager, s3, bucket);
        // Flush runs before the store is read; the record must show Paused, both drives'
        // identities, and the same resume token and parts as the live checkpoint.
        manager.Flush();

        var record = Assert.Single(TransferStore.Load(), r => r.Id == job.Id);
        Assert.Equal((TransferState.Paused, Local.Identity, s3.Identity), (record.State, record.SourceDriveId, record.DestinationDriveId));
        Assert.Equal(job.Checkpoint!.ResumeToken, record.Checkpoint!.ResumeToken);
        Assert.Equal(job.Checkpoint.Parts, record.Checkpoint.Parts);

        // As MainWindowViewModel.RestorePendingTransfers rebuilds it (drives found by those ids), in a new session.
        var restarted = new TransferManager(() => Settings());
        // The new manager has no bandwidth limit, and the job is rebuilt from the record alone
        // with state Queued; Restore must carry the saved upload through to a verified object with
        // no multipart upload left open.
        var restored = new TransferJob
        {
            Id = record.Id,
            Source = Local, SourceDrive = "Local", SourceDriveId = record.SourceDriveId, SourcePath = record.SourcePath,
            Destination = s3, DestinationDrive = "S3", DestinationDriveId = record.DestinationDriveId, DestinationPath = record.DestinationPath,
            Kind = record.Kind, DeleteSource = record.DeleteSource, Conflict = record.Conflict,
            TotalBytes = record.TotalBytes, Checkpoint = record.Checkpoint, Error = record.Error,
            State = TransferState.Queued,
        };
        restarted.Restore(restored);
        await WaitAsync([restored]);

        Assert.Equal(TransferState.Completed, restored.State);
        Assert.Equal(VerificationState.Verified, restored.Verification);
        Assert.Empty(await PendingUploads(bucket.Container));
        Assert.Equal(data, await ReadAll(s3, bucket.Child("big.bin", false)));
    }
}
