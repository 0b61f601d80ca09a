namespace S3FastBrowser.Core.Query;

/// <summary>
/// Credentials for an Azure container: DuckDB's `azure` secret carries only the
/// connection string, so the container comes off the URL itself.
/// </summary>
public sealed record AzureQueryCredentials(string ConnectionString) : QueryCredentials;
