namespace S3FastBrowser.Core.Transfers;

/// <summary>
/// Result of a transfer after its integrity check.
/// </summary>
public sealed record TransferResult(VerificationState Verification, string? Detail = null);
