namespace S3FastBrowser.Core.Query;

/// <summary>
/// What one execution produced, already turned into the text the grid shows.
/// </summary>
public sealed record QueryResult(
    IReadOnlyList<QueryColumn> Columns,
    IReadOnlyList<string?[]> Rows,
    bool Truncated,
    int RecordsAffected,
    TimeSpan Elapsed);
