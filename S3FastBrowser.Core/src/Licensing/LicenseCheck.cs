namespace S3FastBrowser.Core.Licensing;

public sealed record LicenseCheck(LicenseStatus Status, LicensePayload? Payload = null)
{
    // Decide as propriedades derivadas com base no enum
    public bool IsValid => Status == LicenseStatus.Valid;

    /// <summary>
    /// Only a key that is valid or expired has a payload worth renewing. Other statuses are never
    /// sent for renewal.
    /// </summary>
    public bool CanRefresh => Status is LicenseStatus.Expired or LicenseStatus.Valid;

    // Helpers para teste de trial e estados relacionados
    public bool IsTrial => CanRefresh && (Payload?.IsTrial ?? false);

    public bool IsActiveTrial => IsValid && (Payload?.IsTrial ?? false);

    public bool IsEndedTrial => Status == LicenseStatus.Expired && (Payload?.IsTrial ?? false);
}

public sealed record TrialResult(TrialOutcome Outcome, string? Key = null, DateTimeOffset? ExpiresAt = null, bool Started = false);

public sealed record RefreshResult(RefreshOutcome Outcome, string? Key = null);
