using System.Security.Cryptography;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;
using S3FastBrowser.Core.Util;

namespace S3FastBrowser.Core.Transfers;

/// <summary>
/// Copies a single object between providers without ever holding the whole of it in memory.
///
/// Between the source and any destination, the data passes through fixed-size parts borrowed
/// from a shared <see cref="MemoryBudget"/> and returned to it as soon as they are written.
/// A multi-gigabyte object measures the same as a tiny one; the provider selected as the
/// destination never decides how much memory is used.
///
/// Reliability rules, each enforced below:
///  * One part failing does not restart the object. Reads are ranged and writes go to the
///    destination's own part/block API, each retried.
///  * Integrity comes from checksums, never from the size. A mismatch fails the transfer and
///    the incomplete destination is aborted.
/// </summary>
public sealed class TransferEngine(MemoryBudget budget)
{
    private readonly MemoryBudget _budget = budget;
    private readonly object _paceLock = new();
    private long _paceNext;

    public async Task<TransferResult> CopyAsync(
        IStorageProvider source,
        StoragePath sourcePath,
        IStorageProvider destination,
        StoragePath destinationPath,
        TransferSettings settings,
        Action<long> progress,
        Action<TransferPhase> phase,
        CancellationToken ct,
        TransferResume? resume = null)
    {
        var info = await source.GetIntegrityAsync(sourcePath, ct).ConfigureAwait(false);
        var size = info.Size;

        // When the destination can copy the object on its own side, no data passes through here.
        if (await destination.TryServerSideCopyAsync(source, sourcePath, destinationPath, size, ct).ConfigureAwait(false))
        {
            progress(size);
            if (resume is not null) resume.Checkpoint = null;
            return new TransferResult(VerificationState.ServerSide, Loc.Get("verify_server_side"));
        }

        var previous = resume?.Checkpoint;
        var resuming = previous is not null
                       && previous.Parts is { Count: > 0 }
                       && previous.Size == size
                       && previous.PartSize > 0
                       && previous.PartCount == PartSizing.Count(size, previous.PartSize)
                       && SameSource(previous, info);

        // A resumed transfer keeps the checkpoint's part size, because the saved part indexes and
        // MD5s only line up with that layout.
        var partSize = resuming ? previous!.PartSize : PartSizing.Choose(size, settings.PartSizeBytes, destination.Kind, info);
        var partCount = PartSizing.Count(size, partSize);
        var verify = settings.VerifyIntegrity;
        // Per-part MD5s are needed for verification, for remote part APIs, and to record resumable
        // parts in the checkpoint.
        var needPartMd5 = verify || destination.Kind != ProviderKind.Local || resume is not null;
        var request = new WriteRequest(size, partSize, partCount,
            info.ContentType ?? MimeTypes.FromName(sourcePath.Name), info.LastModified)
        {
            Resume = resuming,
            ResumeToken = resuming ? previous!.ResumeToken : null
        };

        var writer = await destination.CreateWriterAsync(destinationPath, request, ct).ConfigureAwait(false);
        var checkpoint = new TransferCheckpoint
        {
            Size = size, PartSize = partSize, PartCount = partCount,
            SourceETag = info.ETag, SourceModified = info.LastModified
        };

        try
        {
            var completed = new Dictionary<int, byte[]>();
            if (resuming)
            {
                // A null result means the writer cannot list its parts, and the checkpoint's parts
                // are then trusted as they are.
                var remote = await writer.GetExistingPartsAsync(ct).ConfigureAwait(false);
                foreach (var (index, b64) in previous!.Parts)
                {
                    var md5 = Convert.FromBase64String(b64);
                    // Completed only counts when the destination still acknowledges the part
                    // with the same MD5; otherwise it is simply written again.
                    if (index >= 0 && index < partCount
                        && (remote is null || remote.TryGetValue(index + 1, out var seen) && (seen is null || seen.AsSpan().SequenceEqual(md5))))
                        completed[index] = md5;
                }
            }

            // The checkpoint is published before any data moves, so a crash during the first part
            // still leaves a resume token behind.
            checkpoint.ResumeToken = writer.ResumeToken;
            foreach (var (index, md5) in completed) checkpoint.Parts[index] = Convert.ToBase64String(md5);
            if (resume is not null)
            {
                resume.Checkpoint = checkpoint;
                // Single-part transfers are not persisted, because there is nothing partial to
                // resume.
                if (partCount > 1) resume.Changed?.Invoke();
            }

            // A part written by an earlier attempt can only be folded into the whole-object hash
            // by reading it again, either from a local source or back from the destination.
            var canRehash = completed.Count == 0 || source.Kind == ProviderKind.Local || writer.CanReadBack;
            // A whole-object MD5 of a multi-part object is only computed when something can
            // check it.
            var verifyMd5Inline = partCount > 1 && verify && canRehash
                                  && (destination.Kind == ProviderKind.AzureBlob
                                      || info.ContentMd5 is not null
                                      || (info.ETagIsMd5 && info.PartCount is null));

            if (completed.Count > 0)
            {
                // The last part may be short: with a size of 10 MiB and a part size of 4 MiB, part
                // 2 counts 2 MiB, not 4.
                progress(completed.Keys.Sum(i => Math.Min(partSize, size - (long)i * partSize)));
            }

            var partMd5 = new byte[partCount][];
            var fullMd5 = await PumpAsync(source, sourcePath, writer, size, partSize, partCount, partMd5, needPartMd5,
                verifyMd5Inline, completed, checkpoint, resume, settings, progress, ct).ConfigureAwait(false);
            // For a single part, the whole-object MD5 is that part's MD5, so no inline hash was
            // needed.
            if (partCount == 1 && needPartMd5) fullMd5 = partMd5[0];

            phase?.Invoke(TransferPhase.Verifying);
            var written = await writer.CompleteAsync(fullMd5, ct).ConfigureAwait(false);
            // The checkpoint is cleared only after CompleteAsync succeeds; a failure there falls
            // through to the catch block below.
            if (resume is not null) resume.Checkpoint = null;
            return verify ? Verify(info, destination.Kind, written, needPartMd5 ? partMd5 : null, fullMd5, partSize, partCount)
                          : new TransferResult(VerificationState.NotVerifiable, Loc.Get("verify_disabled"));
    }
        catch
        {
            // Suspending is limited to multi-part transfers that were not asked to be discarded;
            // everything else aborts and drops the checkpoint.
            if (resume is not null && partCount > 1 && !resume.ShouldDiscard())
            {
                // Keep what was already written so the next attempt only sends the rest.
                await writer.SuspendAsync().ConfigureAwait(false);
                resume.Checkpoint = checkpoint;
                resume.Changed?.Invoke();
            }
            else
            {
                await writer.AbortAsync().ConfigureAwait(false);
                if (resume is not null) resume.Checkpoint = null;
            }
            throw;
        }
        finally
        {
            // The writer is disposed on every path, after any suspend or abort.
            await writer.DisposeAsync().ConfigureAwait(false);
        }
    }

    /// <summary>Removes the parts a transfer left behind, without touching the source.</summary>
    public static async Task DiscardAsync(IStorageProvider destination, StoragePath destinationPath, TransferCheckpoint checkpoint)
    {
        try
        {
            // This rebuilds the writer from the checkpoint alone, so abort reaches the same upload
            // the resume token names.
            var request = new WriteRequest(checkpoint.Size, checkpoint.PartSize, checkpoint.PartCount, null, null)
            {
                Resume = true,
                ResumeToken = checkpoint.ResumeToken
            };
            var writer = await destination.CreateWriterAsync(destinationPath, request, CancellationToken.None).ConfigureAwait(false);
            // Failures are swallowed: discarding is best-effort cleanup and must not throw from
            // the caller's path.
            try { await writer.AbortAsync().ConfigureAwait(false); }
            finally { await writer.DisposeAsync().ConfigureAwait(false); }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A checkpoint is only reused when the object still carries, as far as the source
    /// reports, the same identity it had when it was checkpointed. Otherwise a new file that
    /// happens to have the same size would silently be grafted onto the old parts.
    /// </summary>
    private static bool SameSource(TransferCheckpoint checkpoint, ObjectIntegrity info)
    {
        // The ETag is preferred when both sides have one; a missing ETag on either side falls back
        // to the timestamp.
        if (!string.IsNullOrEmpty(checkpoint.SourceETag) && !string.IsNullOrEmpty(info.ETag))
            return checkpoint.SourceETag == info.ETag;
        // Local files have no ETag; fall back to the timestamp the checkpoint was taken at.
        return checkpoint.SourceModified == info.LastModified;
    }

    private async Task<byte[]?> PumpAsync(
        IStorageProvider source, StoragePath sourcePath, IObjectWriter writer,
        long size, long partSize, int partCount,
        byte[][] partMd5, bool needPartMd5, bool needFullMd5,
        IReadOnlyDictionary<int, byte[]> completed,
        TransferCheckpoint checkpoint, TransferResume? resume,
        TransferSettings settings, Action<long> progress, CancellationToken ct)
    {
        // Records one finished part and, at most every couple of seconds, persists the
        // checkpoint so a process that dies can pick the transfer back up.
        var lastSave = Environment.TickCount64;
        void RecordCheckpoint(int index, byte[] md5)
        {
            if (resume is null) return;
            lock (checkpoint) checkpoint.Parts[index] = Convert.ToBase64String(md5);
            var now = Environment.TickCount64;
            // Two threads can both pass this check at once; the worst outcome is one extra save.
            if (now - Interlocked.Read(ref lastSave) >= 2000)
            {
                Interlocked.Exchange(ref lastSave, now);
                resume.Changed?.Invoke();
            }
        }

        // Progress follows the bytes as they arrive from a remote source or, when the source
        // is local, as they are sent to a remote destination.
        var countOnRead = source.Kind != ProviderKind.Local;
        // A local-to-local copy reports nothing during the read or write calls; the whole length
        // is added after the write.
        var countOnWrite = !countOnRead && writer is not LocalFileWriter;

        // Exactly one copy of each part exists at a time and the whole transfer draws on the
        // shared budget: this is what bounds memory independently of the number of providers.
        var workers = Math.Min(Math.Clamp(settings.ParallelParts, 1, 64), partCount);
        // Reading is allowed to run a little ahead of the writes, bounded by a per-transfer
        // window so a source that reads very fast cannot queue data faster than the
        // destination can take it. The budget still caps what is held overall.
        using var window = new SemaphoreSlim(workers * 2);
        // Each part's budget reservation is remembered by index, so OrderedHasher's release
        // callback can return the exact amount.
        var reserved = new long[partCount];
        var next = -1;
        Exception? failure = null;

        // Parts are folded into the final MD5 in index order as they are released, so the
        // whole object is never needed in memory to produce it.
        using var hasher = new OrderedHasher(needFullMd5, i => { _budget.Release(reserved[i]); window.Release(); });
        // The linked source lets one worker's failure cancel the others without cancelling the
        // caller's token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var token = linked.Token;

        var pump = Enumerable.Range(0, workers).Select(_ => Task.Run(async () =>
        {
            try
            {
                while (true)
                {
                    await window.WaitAsync(token).ConfigureAwait(false);
                    long amount;
                    // If the acquire fails, the window slot taken just above has to be given back,
                    // or later waits would block.
                    try { amount = await _budget.AcquireAsync(partSize, token).ConfigureAwait(false); }
                    catch { window.Release(); throw; }

                    var i = Interlocked.Increment(ref next);
                    // The budget is acquired before a part index is claimed, so a worker that
                    // finds no parts left must return both.
                    if (i >= partCount) { _budget.Release(amount); window.Release(); return; }
                    reserved[i] = amount;

                    var offset = (long)i * partSize;
                    var length = (int)Math.Min(partSize, size - offset);
                    // Renting at least 1 byte keeps a zero-length object on the same path as any
                    // other.
                    var buffer = System.Buffers.ArrayPool<byte>.Shared.Rent(Math.Max(length, 1));
                    var handedOff = false;
                    var reported = 0L;
                    // Writes report once per request, and an SDK that retries a part calls back
                    // again; those calls are remembered and taken back when the part restarts, so
                    // the same bytes are never counted twice.
                    Action<long>? onBytes = n => { Interlocked.Add(ref reported, n); progress(n); };
                    void RetryReset()
                    {
                        // This undoes the progress already reported by a failed attempt before its
                        // retry counts the bytes again.
                        var already = Interlocked.Exchange(ref reported, 0);
                        if (already != 0) progress(-already);
                    }
                    try
                    {
                        if (completed.TryGetValue(i, out var existing))
                        {
                            partMd5[i] = existing;
                            if (needFullMd5)
                            {
                                if (source.Kind == ProviderKind.Local)
                                    await source.ReadRangeAsync(sourcePath, offset, buffer.AsMemory(0, length), null, token).ConfigureAwait(false);
                                else if (!await writer.TryReadBackAsync(offset, buffer.AsMemory(0, length), token).ConfigureAwait(false))
                                    throw new InvalidOperationException("Read-back indisponível para recalcular o MD5.");
                            }
                            hasher.Submit(i, buffer, length);
                            handedOff = true;
                            // continue skips the finally release, because handedOff is true and
                            // the hasher now owns the buffer.
                            continue;
                        }

                        await PaceAsync(length, settings.BandwidthLimitMBps, token).ConfigureAwait(false);
                        await Retry.RunAsync(() => { if (countOnRead) RetryReset(); return source.ReadRangeAsync(sourcePath, offset, buffer.AsMemory(0, length), countOnRead ? onBytes : null, token); }, settings.MaxRetries, token).ConfigureAwait(false);
                        var pmd5 = needPartMd5 ? MD5.HashData(buffer.AsSpan(0, length)) : null;
                        if (pmd5 is not null) partMd5[i] = pmd5;
                        await Retry.RunAsync(() => { if (countOnWrite) RetryReset(); return writer.WritePartAsync(i + 1, offset, buffer.AsMemory(0, length), pmd5, countOnWrite ? onBytes : null, token); }, settings.MaxRetries, token).ConfigureAwait(false);
                        // This tops progress up to exactly length when the callbacks reported
                        // fewer bytes, or none at all.
                        var extra = length - Interlocked.Read(ref reported);
                        if (extra != 0) progress(extra);
                        if (pmd5 is not null) RecordCheckpoint(i, pmd5);

                        hasher.Submit(i, buffer, length);
                        handedOff = true;
                    }
                    finally
                    {
                        // The hasher did not take the buffer, so the buffer, the budget and the
                        // window slot are released here.
                        if (!handedOff)
                        {
                            System.Buffers.ArrayPool<byte>.Shared.Return(buffer);
                            _budget.Release(amount);
                            window.Release();
                        }
                    }
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // The first real failure is kept and the other workers are stopped.
                if (ex is not OperationCanceledException)
                    Interlocked.CompareExchange(ref failure, ex, null);
                linked.Cancel();
                throw;
            }
        }, CancellationToken.None));

        try { await Task.WhenAll(pump).ConfigureAwait(false); }
        catch
        {
            // Caller cancellation wins over a worker failure that happened at the same time.
            ct.ThrowIfCancellationRequested();
            // This rethrows the first failure, not the cancellations it set off in the other
            // workers.
            if (failure is not null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Throw(failure);
            throw;
        }

        return hasher.GetFullHash();
    }

    /// <summary>Holds a part back so all transfers together stay within BandwidthLimitMBps (0: unlimited).</summary>
    private async Task PaceAsync(long bytes, double limitMBps, CancellationToken ct)
    {
        if (limitMBps <= 0) return;
        long wait, booked;
        lock (_paceLock)
        {
            var now = Environment.TickCount64;
            var start = Math.Max(now, _paceNext);
            booked = (long)(bytes * 1000 / (limitMBps * PartSizing.MB));
            _paceNext = start + booked;
            wait = start - now;
        }
        if (wait <= 0) return;
        try { await Task.Delay(TimeSpan.FromMilliseconds(wait), ct).ConfigureAwait(false); }
        catch (OperationCanceledException)
        {
            // A pause or cancel gives the time back, so a resumed transfer does not wait for it.
            lock (_paceLock) _paceNext -= booked;
            throw;
        }
    }

    // ---- verification ----

    /// <summary>
    /// Checksums, in the order of what was actually observable:
    ///  1. The destination's ETag — S3 computes it as it stores the object, so it covers the
    ///     write itself for free.
    ///  2. A MD5 the destination stored with the object.
    ///  3. The source's own checksum, compared against ours — this is the check that proves the
    ///     destination holds the same <i>content</i>, not merely the same number of bytes.
    /// Any check that disagrees fails the transfer; a destination that simply offers none is not
    /// treated as a failure, the object is already durable there.
    /// </summary>
    private static TransferResult Verify(ObjectIntegrity source, ProviderKind destKind, WriteResult written,
        byte[][]? partMd5, byte[]? fullMd5, long partSize, int partCount)
    {
        var ok = new List<string>();
        var bad = new List<string>();
        var notes = new List<string>();

        // The S3 ETag of a multi-part upload is the MD5 of the concatenated part MD5s, with a "-N"
        // suffix, so it needs every part MD5.
        if (destKind == ProviderKind.S3 && written.ETag is not null && partMd5 is not null)
        {
            var expected = Hashes.ExpectedS3ETag(partMd5);
            var got = Hashes.NormalizeETag(written.ETag);
            // When the ETag is not an MD5, for example under server-side encryption, there is
            // nothing to compare it with.
            if (!written.ETagIsMd5)
            {
                // There is nothing to compare; the object is stored, just not checkable this way.
                notes.Add(Loc.Get("verify_dest_etag_not_md5"));
            }
            else if (got == expected)
            {
                ok.Add(Loc.F("verify_dest_etag_ok", got));
            }
            else
            {
                bad.Add(Loc.F("verify_dest_etag_mismatch", expected, got));
            }
        }

        if (destKind == ProviderKind.AzureBlob && partMd5 is not null)
            ok.Add(partCount > 1 ? Loc.F("verify_azure_blocks", partCount) : Loc.Get("verify_azure_blob"));

        if (written.StoredMd5 is not null && fullMd5 is not null)
        {
            if (written.StoredMd5.AsSpan().SequenceEqual(fullMd5)) ok.Add(Loc.F("verify_dest_md5_ok", Hashes.ToHex(fullMd5)));
            else bad.Add(Loc.Get("verify_dest_md5_mismatch"));
        }

        if (source.ContentMd5 is not null && fullMd5 is not null)
        {
            if (source.ContentMd5.AsSpan().SequenceEqual(fullMd5)) ok.Add(Loc.Get("verify_src_md5_ok"));
            else bad.Add(Loc.Get("verify_src_md5_mismatch"));
        }
        else if (source.ETagIsMd5 && source.ETag is not null)
        {
            if (source.PartCount is null && fullMd5 is not null)
            {
                if (Hashes.ToHex(fullMd5) == source.ETag) ok.Add(Loc.Get("verify_src_etag_ok"));
                else bad.Add(Loc.F("verify_src_etag_mismatch", source.ETag));
            }
            else if (source.PartCount is not null && partMd5 is not null)
            {
                // A multi-part source ETag can be recomputed only when our part layout matches the
                // source's.
                var layoutMatches = source.PartSize == partSize && source.PartCount == partCount;
                if (layoutMatches)
                {
                    if (Hashes.ExpectedS3ETag(partMd5) == source.ETag)
                        ok.Add(Loc.Get("verify_src_multipart_ok"));
                    else if (source.PartSizeIsExact)
                        // The source reports its real part size and it matches ours, so the
                        // digest-of-digests has to agree.
                        bad.Add(Loc.F("verify_src_multipart_mismatch", source.ETag));
                    else
                        notes.Add(Loc.Get("verify_src_multipart_variable"));
                }
            }
        }

        // A single mismatch outweighs every check that passed.
        if (bad.Count > 0) return new TransferResult(VerificationState.Mismatch, string.Join("; ", bad));
        if (ok.Count > 0) return new TransferResult(VerificationState.Verified, string.Join("; ", ok.Concat(notes)));
        return new TransferResult(VerificationState.NotVerifiable,
            notes.Count > 0 ? string.Join("; ", notes) : Loc.Get("verify_no_hash"));
    }
}

/// <summary>
/// Releases parts in index order so a MD5 can be computed over the whole object without
/// ever holding the whole object. A part that finishes early waits here — its memory stays
/// reserved until it can be folded in — which is what keeps the resident set bounded.
/// </summary>
internal sealed class OrderedHasher : IDisposable
{
    private readonly Action<int>? _onPartReleased;
    private readonly IncrementalHash? _hash;
    private readonly Dictionary<int, (byte[] Buffer, int Length)> _pending;
    private readonly object _lock;
    /// <summary>
    /// _next is the lowest index not yet folded into the hash; parts above it wait in _pending.
    /// </summary>
    private int _next;

    public OrderedHasher(bool enabled, Action<int>? onPartReleased)
    {
        _onPartReleased = onPartReleased;
        _hash = enabled ? IncrementalHash.CreateHash(HashAlgorithmName.MD5) : null;
        _pending = new();
        _lock = new();
    }

    public void Submit(int index, byte[] buffer, int length)
    {
        lock (_lock)
        {
            _pending[index] = (buffer, length);
            // Each submission drains every consecutive part that is now ready, so parts 2 and 3
            // that arrived early are released when part 1 arrives.
            while (_pending.Remove(_next, out var part))
            {
                _hash?.AppendData(part.Buffer, 0, part.Length);
                System.Buffers.ArrayPool<byte>.Shared.Return(part.Buffer);
                _onPartReleased?.Invoke(_next);
                _next++;
            }
        }
    }

    public byte[]? GetFullHash()
    {
        lock (_lock) return _hash?.GetHashAndReset();
    }

    public void Dispose()
    {
        lock (_lock)
        {
            // On failure, parts still waiting out of order have their buffers and reservations
            // released here.
            foreach (var (i, part) in _pending)
            {
                System.Buffers.ArrayPool<byte>.Shared.Return(part.Buffer);
                _onPartReleased?.Invoke(i);
            }
            _pending.Clear();
            _hash?.Dispose();
        }
    }
}
