using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;
using S3FastBrowser.Core.Util;

namespace S3FastBrowser.Core.Transfers;

/// <summary>
/// The transfer queue. Runs jobs through one <see cref="TransferEngine"/>, at most
/// TransferSettings.ParallelFiles at once, all drawing on one <see cref="MemoryBudget"/> of
/// MaxBufferMemoryMB. Settings are read through a getter on every start, because the application
/// replaces them whole. Unfinished jobs and their checkpoints go to <see cref="TransferStore"/>.
/// </summary>
public sealed class TransferManager
{
    private readonly Func<TransferSettings> _settings;
    private readonly MemoryBudget _budget;
    private readonly TransferEngine _engine;
    private readonly object _lock = new();
    // Every job not finished, by id; the pending queue holds the ones waiting to start.
    private readonly Dictionary<Guid, TransferJob> _jobs = new();
    private readonly Queue<TransferJob> _pending = new();
    // Jobs already counted by their batch, so a failed job resumed later is not counted twice.
    private readonly HashSet<Guid> _settled = new();
    private int _running;

    public TransferManager(Func<TransferSettings> settings)
    {
        _settings = settings;
        _budget = new MemoryBudget(settings().MaxBufferMemoryMB * PartSizing.MB);
        _engine = new TransferEngine(_budget);
    }

    /// <summary>Raised for every job queued, restored or resumed; may fire off the UI thread.</summary>
    public event Action<TransferJob>? JobAdded;

    public void Enqueue(TransferJob job)
    {
        lock (_lock)
        {
            _jobs[job.Id] = job;
            if (job.State == TransferState.Queued) _pending.Enqueue(job);
        }
        JobAdded?.Invoke(job);
        Pump();
    }

    /// <summary>Puts back a job saved by an earlier session, checkpoint included.</summary>
    public void Restore(TransferJob job) => Enqueue(job);

    /// <summary>
    /// Queues one job per file (folders are expanded, empty directories become CreateDirectory
    /// jobs) and returns how many were queued. <paramref name="rename"/> maps the top-level names.
    /// A move deletes each source file after its copy verified, and a moved folder once every job
    /// in it succeeded.
    /// </summary>
    public async Task<int> EnqueueCopyAsync(IReadOnlyList<CopySource> sources, IStorageProvider destination, string destinationDrive,
        StoragePath destinationDirectory, bool move, ConflictMode conflict, Func<string, string>? rename, CancellationToken ct,
        string destinationDriveId)
    {
        var count = 0;
        foreach (var source in sources)
        {
            var item = source.Item;
            var target = destinationDirectory.Child(rename?.Invoke(item.Name) ?? item.Name, item.IsDirectory);
            TransferJob Job(StoragePath from, StoragePath to, TransferKind kind, long size, TransferBatch? batch) => new()
            {
                Source = source.Provider, SourceDrive = source.DriveName, SourceDriveId = source.DriveId, SourcePath = from,
                Destination = destination, DestinationDrive = destinationDrive, DestinationDriveId = destinationDriveId, DestinationPath = to,
                Kind = kind, DeleteSource = move && kind == TransferKind.Copy, Conflict = conflict, TotalBytes = size, Batch = batch,
            };
            if (!item.IsDirectory)
            {
                Enqueue(Job(item.Path, target, TransferKind.Copy, item.Size, null));
                count++;
                continue;
            }

            var folder = item.Path.AsDirectory();
            var batch = move ? new TransferBatch(() => source.Provider.DeleteAsync([folder], null, CancellationToken.None)) : null;
            var any = false;
            try
            {
                await foreach (var child in source.Provider.ListRecursiveAsync(folder, ct).ConfigureAwait(false))
                {
                    var relative = child.Path.Key[folder.DirectoryPrefix.Length..];
                    if (relative.Length == 0) continue; // the folder's own placeholder
                    batch?.Add();
                    Enqueue(Job(child.Path, new StoragePath(target.Container, target.DirectoryPrefix + relative),
                        child.IsDirectory ? TransferKind.CreateDirectory : TransferKind.Copy, child.Size, batch));
                    count++;
                    any = true;
                }
                if (!any)
                {
                    batch?.Add();
                    Enqueue(Job(folder, target, TransferKind.CreateDirectory, 0, batch));
                    count++;
                }
            }
            catch
            {
                // A folder listed only in part is never deleted.
                batch?.MarkFailed();
                throw;
            }
            finally
            {
                if (batch is not null) await batch.CompleteOneAsync().ConfigureAwait(false);
            }
        }
        return count;
    }

    /// <summary>A running job stops and keeps its checkpoint; a queued one is held back.</summary>
    public void Pause(TransferJob job)
    {
        lock (_lock)
        {
            if (!job.CanPause) return;
            job.PauseRequested = true;
            if (job.State == TransferState.Queued)
            {
                job.State = TransferState.Paused;
                return;
            }
        }
        job.Cancellation.Cancel();
    }

    /// <summary>Queues a paused, failed or canceled job again; a checkpoint it kept is resumed.</summary>
    public void Resume(TransferJob job)
    {
        lock (_lock)
        {
            if (!job.CanResume) return;
            job.Rearm();
            job.State = TransferState.Queued;
        }
        Enqueue(job);
    }

    /// <summary>Stops the job and removes what it left at the destination.</summary>
    public void Cancel(TransferJob job)
    {
        bool running;
        lock (_lock)
        {
            if (job.IsFinished) return;
            job.DiscardRequested = true;
            running = job.State is TransferState.Running or TransferState.Verifying;
            if (!running) Finish(job, TransferState.Canceled);
        }
        // The run itself discards, once the engine has let go of the writer.
        if (running)
        {
            job.Cancellation.Cancel();
            return;
        }
        Settle(job, false);
        if (job.Checkpoint is { } checkpoint)
        {
            job.Checkpoint = null;
            _ = TransferEngine.DiscardAsync(job.Destination, job.DestinationPath, checkpoint);
        }
        Flush();
    }

    /// <summary>
    /// Saves every unfinished job. Downloads made only to open a file are left out: what they
    /// were for does not survive the session.
    /// </summary>
    public void Flush()
    {
        List<TransferJob> unfinished;
        lock (_lock) unfinished = _jobs.Values.Where(j => !j.IsFinished && j.OnSucceeded is null).ToList();
        TransferStore.Save(unfinished);
    }

    private void Pump()
    {
        var settings = _settings();
        _budget.Capacity = settings.MaxBufferMemoryMB * PartSizing.MB;
        lock (_lock)
        {
            while (_running < Math.Max(1, settings.ParallelFiles) && _pending.TryDequeue(out var job))
            {
                // Paused or canceled while waiting, or already started from a second entry.
                if (job.State != TransferState.Queued) continue;
                job.State = TransferState.Running;
                _running++;
                _ = Task.Run(() => RunAsync(job, settings));
            }
        }
    }

    private async Task RunAsync(TransferJob job, TransferSettings settings)
    {
        var ct = job.Cancellation.Token;
        TransferResume resume = null!;
        resume = new TransferResume
        {
            Checkpoint = job.Checkpoint,
            ShouldDiscard = () => job.DiscardRequested,
            Changed = () =>
            {
                job.Checkpoint = resume.Checkpoint;
                try { Flush(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            },
        };
        try
        {
            job.StartedAt = DateTime.Now;
            job.ResetProgress();
            var state = TransferState.Completed;
            if (job.Kind == TransferKind.CreateDirectory)
                await job.Destination.CreateDirectoryAsync(job.DestinationPath, ct).ConfigureAwait(false);
            else if (job.Conflict == ConflictMode.Skip && await job.Destination.GetItemAsync(job.DestinationPath, ct).ConfigureAwait(false) is not null)
                state = TransferState.Skipped;
            else
            {
                var result = await _engine.CopyAsync(job.Source, job.SourcePath, job.Destination, job.DestinationPath, settings,
                    job.AddProgress, phase => { if (phase == TransferPhase.Verifying) job.State = TransferState.Verifying; },
                    ct, resume).ConfigureAwait(false);
                job.Checkpoint = resume.Checkpoint;
                job.Verification = result.Verification;
                job.Detail = result.Detail;
                if (result.Verification == VerificationState.Mismatch)
                    throw new IntegrityException(result.Detail ?? result.Verification.ToString());
                if (job.DeleteSource)
                    await job.Source.DeleteAsync([job.SourcePath], null, ct).ConfigureAwait(false);
            }
            lock (_lock) Finish(job, state);
            // A skipped file stays at the source, so a move must not delete its folder.
            Settle(job, state == TransferState.Completed || !job.DeleteSource);
            if (state == TransferState.Completed) job.OnSucceeded?.Invoke(job);
        }
        catch (Exception ex)
        {
            if (job.DiscardRequested)
            {
                if (resume.Checkpoint is { } checkpoint)
                    await TransferEngine.DiscardAsync(job.Destination, job.DestinationPath, checkpoint).ConfigureAwait(false);
                job.Checkpoint = null;
                lock (_lock) Finish(job, TransferState.Canceled);
                Settle(job, false);
            }
            else if (job.PauseRequested)
            {
                job.Checkpoint = resume.Checkpoint;
                job.State = TransferState.Paused;
            }
            else
            {
                job.Checkpoint = resume.Checkpoint;
                job.Error = ex.GetBaseException().Message;
                lock (_lock) Finish(job, TransferState.Failed);
                Settle(job, false);
            }
        }
        finally
        {
            lock (_lock) _running--;
            // The store keeps only unfinished jobs, so a finished one is not restored and run again.
            try { Flush(); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            Pump();
        }
    }

    /// <summary>Call under the lock.</summary>
    private void Finish(TransferJob job, TransferState state)
    {
        job.State = state;
        job.FinishedAt = DateTime.Now;
        _jobs.Remove(job.Id);
    }

    private void Settle(TransferJob job, bool succeeded)
    {
        if (job.Batch is not { } batch) return;
        lock (_lock)
            if (!_settled.Add(job.Id)) return;
        if (!succeeded) batch.MarkFailed();
        _ = batch.CompleteOneAsync();
    }
}
