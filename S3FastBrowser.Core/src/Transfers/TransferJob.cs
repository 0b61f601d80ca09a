using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;

namespace S3FastBrowser.Core.Transfers;

/// <summary>
/// One unit of work in the queue: moving or copying a single file between two providers, or
/// syncing one file between providers. Progress is fed by the bytes that actually crossed the
/// wire, not assumed from the file size.
/// </summary>
public sealed class TransferJob
{
    public Guid Id { get; init; } = Guid.NewGuid();
    /// <summary>Stable identity of the source account.</summary>
    public string SourceDriveId { get; init; } = "local";
    public string DestinationDriveId { get; init; } = "local";
    public required IStorageProvider Source { get; init; }
    public required string SourceDrive { get; init; }
    public required StoragePath SourcePath { get; init; }
    public required IStorageProvider Destination { get; init; }
    public required string DestinationDrive { get; init; }
    public required StoragePath DestinationPath { get; init; }
    public TransferKind Kind { get; init; }
    public bool DeleteSource { get; init; }
    public ConflictMode Conflict { get; init; }

    public CancellationTokenSource Cancellation { get; private set; } = new();

    // Cooperative pause and discard requests, process-local.
    // Volatile because they are written by the UI thread and read by transfer workers.
    internal volatile bool PauseRequested;
    internal volatile bool DiscardRequested;

    public string Name => DestinationPath.Name;

    public long TotalBytes { get; set; }

    private long _transferred;
    public long TransferredBytes => Interlocked.Read(ref _transferred);

    public volatile TransferState State;
    public VerificationState Verification { get; set; }
    public string? Detail { get; set; }
    public string? Error { get; set; }
    public DateTime? StartedAt { get; set; }
    public DateTime? FinishedAt { get; set; }
    public TransferCheckpoint? Checkpoint { get; set; }
    internal TransferBatch? Batch { get; init; }
    public Action<TransferJob>? OnSucceeded { get; init; }

    /// <summary>
    /// Paused is neither finished nor active.
    /// </summary>
    public bool IsFinished => State is TransferState.Completed or TransferState.Failed or TransferState.Canceled or TransferState.Skipped;
    public bool IsActive => State is TransferState.Queued or TransferState.Running or TransferState.Verifying;
    public bool CanPause => IsActive;
    public bool CanResume => State is TransferState.Paused or TransferState.Failed or TransferState.Canceled;

    /// <summary>
    /// The argument can be negative when a retry takes back progress it already counted.
    /// </summary>
    internal void AddProgress(long bytes) => Interlocked.Add(ref _transferred, bytes);
    internal void ResetProgress() => Interlocked.Exchange(ref _transferred, 0);

    internal void Rearm()
    {
        // A token source that has already been cancelled cannot be reset, so it is replaced before
        // the job runs again.
        if (Cancellation.IsCancellationRequested)
        {
            Cancellation.Dispose();
            Cancellation = new();
        }
        PauseRequested = false;
        DiscardRequested = false;
        Error = null;
        Detail = null;
        Verification = VerificationState.Pending;
        FinishedAt = null;
    }
}

/// <summary>
/// Tracks a group of jobs that form one logical transfer (e.g. copying a folder = N files).
/// The completion action runs exactly once, after the last job finishes and only if none of
/// the jobs failed — so a move never deletes a parent folder during a partial failure, and
/// syncing a folder records one successful pass rather than one per file.
/// </summary>
internal sealed class TransferBatch(Func<Task>? onAllSucceeded)
{
    /// <summary>
    /// The extra count keeps the completion action from firing while jobs are still being added;
    /// the enqueuer must call CompleteOneAsync once after the last Add.
    /// </summary>
    private int _remaining = 1;         // +1 until all jobs are enqueued
    private int _failed;

    public void Add() => Interlocked.Increment(ref _remaining);

    /// <summary>
    /// Failure is sticky: once one job fails, the completion action never runs for this batch.
    /// </summary>
    public void MarkFailed() => Interlocked.Exchange(ref _failed, 1);

    public async Task CompleteOneAsync()
    {
        // Only the call that brings the count to exactly zero goes on, which makes the action run
        // at most once.
        if (Interlocked.Decrement(ref _remaining) != 0) return;
        if (Volatile.Read(ref _failed) != 0) return;
        if (onAllSucceeded is null) return;
        try { await onAllSucceeded().ConfigureAwait(false); } catch { /* post-condition is best-effort */ }
    }
}
