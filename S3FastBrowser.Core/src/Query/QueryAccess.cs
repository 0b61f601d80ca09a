namespace S3FastBrowser.Core.Query;

/// <summary>
/// Everything credentialed about a query, in one record so the selection
/// changes through a single `with` rather than three.
/// </summary>
public sealed record QueryAccess(string Url, QueryCredentials Credentials, Uri? Endpoint = null);

/// <summary>
/// The record carries no members; Configure tells targets apart by which derived type it is.
/// </summary>
public abstract record QueryCredentials;

public sealed record S3QueryCredentials(
    string KeyId,
    string Secret,
    string? SessionToken,
    string Region,
    string Endpoint,
    bool UseSsl,
    bool PathStyle) : QueryCredentials;
