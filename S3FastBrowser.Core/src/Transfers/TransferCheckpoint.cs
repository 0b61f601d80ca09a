namespace S3FastBrowser.Core.Transfers;

/// <summary>
/// Progress of one large transfer.
/// </summary>
public sealed class TransferCheckpoint
{
    public long Size { get; set; }
    public long PartSize { get; set; }
    public int PartCount { get; set; }
    /// <summary>
    /// Source identity, used to tell whether the source changed and the saved parts are no longer
    /// valid.
    /// </summary>
    public string? SourceETag { get; set; }
    public DateTimeOffset? SourceModified { get; set; }
    public string? ResumeToken { get; set; }
    /// <summary>
    /// Maps part number to that part's completion token; parts absent here still have to be
    /// transferred.
    /// </summary>
    public Dictionary<int, string> Parts { get; set; } = new();
}

/// <summary>In-memory checkpoint plus the callbacks a transfer needs to keep its persisted copy current.</summary>
public sealed class TransferResume
{
    public TransferCheckpoint? Checkpoint { get; set; }
    public Action? Changed { get; init; }
    public Func<bool> ShouldDiscard { get; init; } = () => false;
}
