/*
 * Mirrors transfer jobs into UI rows and a running status summary. The manager's JobAdded handler
 * only enqueues into a concurrent queue. A 300 ms background dispatcher timer drains that queue on
 * the UI thread in Tick, which creates one row per job id and refreshes the rows still tracked as
 * unfinished. Tick also drops finished rows from tracking, raising JobCompleted for each, and
 * recomputes counts, progress and summary text. Commands forward pause, resume and cancel requests
 * to the manager, and PauseAll and ClearFinished call Tick at once so the view updates without
 * waiting for the timer.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Transfers;

namespace S3FastBrowser.App.ViewModels;

/// <summary>
/// Transfers workspace. Jobs reported by the <see cref="TransferManager"/> are
/// collected on a timer and shown as <see cref="TransferItemViewModel"/> rows,
/// together with a summary of what is running, paused, queued and finished.
/// </summary>
public sealed partial class TransfersViewModel : ObservableObject
{
    /// <summary>Maximum number of rows kept; older completed or cancelled jobs roll off.</summary>
    private const int MaxRows = 5000;

    private readonly TransferManager _manager;
    private readonly DispatcherTimer _timer;

    // Cross-thread intake (JobAdded may fire from a worker thread).
    private readonly ConcurrentQueue<TransferJob> _added = new();

    // Main-thread-only state.
    private readonly Dictionary<Guid, TransferItemViewModel> _byId = new();
    /// <summary>
    /// Rows not yet seen in a finished state; only these are refreshed each tick, so a finished row
    /// keeps its last refreshed values.
    /// </summary>
    private readonly List<TransferItemViewModel> _active = new();

    public ObservableCollection<TransferItemViewModel> Items { get; } = new();

    /// <summary>Raised (on the UI thread) when a job reaches a terminal state.</summary>
    public event Action<TransferJob>? JobCompleted;

    [ObservableProperty]
    private string _summary = Loc.Get("transfers_none");

    [ObservableProperty]
    private double _overallProgress;

    [ObservableProperty]
    private bool _hasActive;

    [ObservableProperty]
    private bool _hasResumable;

    [ObservableProperty]
    private bool _hasCancelable;

    [ObservableProperty]
    private TransferItemViewModel? _selectedItem;

    public TransfersViewModel(TransferManager manager)
    {
        _manager = manager;

        // The handler only enqueues, so it may run on any thread; the dictionary and collections
        // are touched solely from Tick and the commands.
        manager.JobAdded += job => _added.Enqueue(job);

        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(300), DispatcherPriority.Background,
            (_, _) =>
            {
                // A failure in one tick is logged here instead of leaving the timer callback.
                try { Tick(); }
                catch (Exception ex) { Program.LogCrash(ex); }
            });
        _timer.Start();
    }

    private void Tick()
    {
        while (_added.TryDequeue(out var job))
        {
            // A job whose id already has a row reuses that row and is only re-entered into
            // _active, so no duplicate row appears.
            if (!_byId.TryGetValue(job.Id, out var vm))
            {
                vm = new TransferItemViewModel(job);
                _byId[job.Id] = vm;
                Items.Add(vm);
            }
            if (!_active.Contains(vm)) _active.Add(vm);
        }

        if (Items.Count > MaxRows)
            TrimFinished();

        double speed = 0;
        long total = 0, done = 0;
        int active = 0, queued = 0, paused = 0;

        // Iterating backwards lets RemoveAt(i) drop the current row without skipping the next one.
        for (int i = _active.Count - 1; i >= 0; i--)
        {
            var v = _active[i];
            v.Refresh();
            speed += v.Speed;
            total += v.Job.TotalBytes;
            done += v.Job.TransferredBytes;

            switch (v.Job.State)
            {
                case TransferState.Running: case TransferState.Verifying: active++; break;
                case TransferState.Queued: queued++; break;
                case TransferState.Paused: paused++; break;
            }

            // A finished job is still counted in this tick's totals, then leaves _active, so
            // JobCompleted fires once per stay in _active.
            if (v.Job.IsFinished)
            {
                _active.RemoveAt(i);
                JobCompleted?.Invoke(v.Job);
            }
        }

        // Finished rows are no longer in _active, so completed and failed are counted across all
        // rows.
        int completed = 0, failed = 0;
        foreach (var v in Items)
        {
            if (v.Job.State == TransferState.Completed) completed++;
            else if (v.Job.State == TransferState.Failed) failed++;
        }

        HasActive = active + queued > 0;
        HasResumable = paused + failed > 0;
        HasCancelable = active + queued + paused > 0;
        // With 30 of 120 bytes transferred this gives 25; with no known byte total it is 0 while
        // anything runs or is queued, otherwise 100.
        OverallProgress = total > 0 ? done * 100.0 / total : HasActive ? 0 : 100;
        Summary = Items.Count == 0
            ? Loc.Get("transfers_none")
            : Loc.F("transfers_summary", active, queued, completed) +
              (paused > 0 ? " · " + Loc.F("transfers_paused", paused) : "") +
              (failed > 0 ? " · " + Loc.F("transfers_failed", failed) : "") +
              (speed > 0 ? " · " + S3FastBrowser.App.Services.Format.Speed(speed) : "");
    }

    /// <summary>
    /// Removes the oldest completed or cancelled entries until the list is back
    /// within <see cref="MaxRows"/> rows.
    /// </summary>
    private void TrimFinished()
    {
        int overflow = Items.Count - MaxRows;
        // The index advances only when a row is kept, because RemoveAt shifts the next row into
        // slot i. With 5003 rows, overflow is 3 and the first three completed or cancelled rows
        // go; if fewer exist, the list stays above the cap.
        for (int i = 0; i < Items.Count && overflow > 0;)
        {
            var s = Items[i].Job.State;
            if (s is TransferState.Completed or TransferState.Canceled)
            {
                _byId.Remove(Items[i].Job.Id);
                Items.RemoveAt(i);
                overflow--;
            }
            else i++;
        }
    }

    [RelayCommand]
    private void PauseAll()
    {
        // Iterates a copy of _active, then refreshes right away so the counts reflect the pauses.
        foreach (var v in _active.ToList()) _manager.Pause(v.Job);
        Tick();
    }

    [RelayCommand]
    private void ResumeAll()
    {
        // The matching rows are copied first, so state changes made by Resume cannot alter the
        // sequence being walked.
        foreach (var v in Items.Where(i =>
                     i.Job.State == TransferState.Paused || i.Job.State == TransferState.Failed).ToList())
            _manager.Resume(v.Job);
    }

    [RelayCommand]
    private void CancelAll()
    {
        foreach (var v in Items.Where(i => !i.Job.IsFinished).ToList())
            _manager.Cancel(v.Job);
    }

    /// <summary>Remove every finished entry, except failed ones that can still be resumed from a checkpoint.</summary>
    [RelayCommand]
    private void ClearFinished()
    {
        for (int i = Items.Count - 1; i >= 0; i--)
        {
            var job = Items[i].Job;
            // Failed jobs holding a checkpoint stay listed so they remain resumable; every other
            // finished job is removed.
            if (job.IsFinished && (job.State != TransferState.Failed || job.Checkpoint is null))
            {
                _byId.Remove(job.Id);
                Items.RemoveAt(i);
            }
        }
        Tick();
    }

    [RelayCommand]
    private void PauseItem(TransferItemViewModel? item)
    {
        if (item is not null) _manager.Pause(item.Job);
    }

    [RelayCommand]
    private void ResumeItem(TransferItemViewModel? item)
    {
        if (item is not null) _manager.Resume(item.Job);
    }

    [RelayCommand]
    private void CancelItem(TransferItemViewModel? item)
    {
        if (item is not null) _manager.Cancel(item.Job);
    }
}
