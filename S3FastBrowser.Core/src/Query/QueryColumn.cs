namespace S3FastBrowser.Core.Query;

/// <summary>
/// One result column: its name and DuckDB type name (upper case).
/// </summary>
public sealed record QueryColumn(string Name, string Type);
