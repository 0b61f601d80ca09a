namespace S3FastBrowser.Core.Licensing;

/// <summary>Ishod provjere ključa (<see cref="LicenseKey.Check(string?, DateTimeOffset)"/>).</summary>
public enum LicenseStatus
{
    Missing,
    Malformed,
    BadSignature,
    WrongProduct,
    TestKeyNotAccepted,
    Expired,
    Valid,
}

/// <summary>Ishod zahtjeva za probnu licencu (<c>POST /api/license/trial</c>).</summary>
public enum TrialOutcome
{
    Issued,
    Failed,
    Unavailable,
    InvalidRequest,
    RateLimited,
}

/// <summary>Ishod obnove licence (<c>POST /api/license/refresh</c>); sprema se imenom u license.json.</summary>
public enum RefreshOutcome
{
    Renewed,
    RetryLater,
    Failed,
    Inactive,
    InvalidKey,
    NotFound,
}
