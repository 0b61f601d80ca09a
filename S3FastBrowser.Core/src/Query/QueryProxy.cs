namespace S3FastBrowser.Core.Query;

/// <summary>
/// An outbound HTTP proxy for the DuckDB session — its own HTTP stack ignores
/// the app one.
/// </summary>
public sealed record QueryProxy(string Address, string User, string Password);
