/*
 * Enumerations for transfer jobs: conflict handling, lifecycle state, job kind, the phase of a
 * running job, and the verification outcome.
 */
namespace S3FastBrowser.Core.Transfers;

public enum ConflictMode { Overwrite, Skip }

public enum TransferState
{
    Queued,
    Running,
    Verifying,
    Paused,
    Completed,
    Skipped,
    Failed,
    Canceled
}

public enum TransferKind { Copy, CreateDirectory }

/// <summary>Which phase a Running job is in.</summary>
public enum TransferPhase { Transferring, Verifying }

public enum VerificationState
{
    Pending,
    Verified,
    ServerSide,
    NotVerifiable,
    Mismatch
}
