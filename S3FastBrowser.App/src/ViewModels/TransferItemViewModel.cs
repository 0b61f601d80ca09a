using System.Diagnostics;
using CommunityToolkit.Mvvm.ComponentModel;
using S3FastBrowser.App.Services;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Transfers;

namespace S3FastBrowser.App.ViewModels;

/// <summary>
/// One row of the transfer list. The job is polled: <see cref="Refresh"/> is called by
/// <see cref="TransfersViewModel"/> every 300 ms and turns the job's counters into bindable values.
/// </summary>
public sealed partial class TransferItemViewModel : ObservableObject
{
    private readonly Stopwatch _clock = Stopwatch.StartNew();
    private long _lastBytes;
    private double _lastSeconds;

    [ObservableProperty] private double _speed;
    [ObservableProperty] private double _progress;
    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private bool _canPause;
    [ObservableProperty] private bool _canResume;
    [ObservableProperty] private bool _canCancel;

    public TransferItemViewModel(TransferJob job)
    {
        Job = job;
        // Seeded with the job's current count so the first running tick measures only bytes moved
        // since this row was created.
        _lastBytes = job.TransferredBytes;
        Refresh();
    }

    public TransferJob Job { get; }

    public string Name => Job.Name;

    /// <summary>Where the bytes go, e.g. "Local → my-s3".</summary>
    public string Route => Job.SourceDrive + " → " + Job.DestinationDrive;

    public void Refresh()
    {
        var job = Job;
        var state = job.State;
        var bytes = job.TransferredBytes;
        var now = _clock.Elapsed.TotalSeconds;
        var interval = now - _lastSeconds;
        if (state != TransferState.Running)
        {
            Speed = 0;
        }
        else if (interval > 0)
        {
            // Smoothed over a few ticks so the figure does not jump with every part that lands.
            var current = Math.Max(0, bytes - _lastBytes) / interval;
            // The first sample after a stop is taken as is, because Speed is reset to 0 outside
            // Running. After that it is a moving average: 1000 B/s smoothed with a 2000 B/s sample
            // gives 0.7·1000 + 0.3·2000 = 1300.
            Speed = Speed <= 0 ? current : Speed * 0.7 + current * 0.3;
        }
        // The baseline moves on every tick, running or not, so the next rate covers only the time
        // since this tick.
        _lastBytes = bytes;
        _lastSeconds = now;

        // 30 of 120 bytes gives 25. An unknown total (0) shows 100 only once completed and 0
        // before that.
        Progress = job.TotalBytes > 0
            ? Math.Clamp(bytes * 100.0 / job.TotalBytes, 0, 100)
            : state == TransferState.Completed ? 100 : 0;

        StatusText = state switch
        {
            TransferState.Queued => Loc.Get("xfer_queued"),
            TransferState.Running => Format.Bytes(bytes) + " / " + Format.Bytes(job.TotalBytes)
                                     + (Speed > 0 ? " · " + Format.Speed(Speed) : string.Empty),
            TransferState.Verifying => Loc.Get("xfer_verifying"),
            TransferState.Paused => Loc.Get("xfer_paused"),
            TransferState.Completed => job.Detail ?? Loc.Get("xfer_completed"),
            TransferState.Skipped => Loc.Get("xfer_skipped"),
            TransferState.Failed => Loc.F("xfer_failed", job.Error ?? string.Empty),
            TransferState.Canceled => Loc.Get("xfer_canceled"),
            _ => string.Empty,
        };

        CanPause = job.CanPause;
        CanResume = job.CanResume;
        // Cancel stays offered until the job finishes, whatever pause and resume allow.
        CanCancel = !job.IsFinished;
    }
}
