namespace S3FastBrowser.Core.Copilot
{
    /// <summary>The statement the model wrote and the error DuckDB gave for it.</summary>
    public sealed record SqlCopilotFailure(string Sql, string Error);
}
