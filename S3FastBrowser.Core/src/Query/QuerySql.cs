using System.Text;

namespace S3FastBrowser.Core.Query;

/// <summary>
/// File types DuckDB can read in place: Parquet, CSV, Avro, JSON — each also
/// behind a compression suffix, which DuckDB sniffs.
/// </summary>
public static class QuerySql
{

    /// <summary>
    /// The statement run when a queryable file is opened: its contents, at a
    /// short LIMIT so a large file doesn't have to stream off cold storage —
    /// narrow the read or lower the limit to go further.
    /// </summary>
    public const int DefaultLimit = 1000;

    /// <summary>
    /// Whether the file name opens with one of DuckDB's readers.
    /// </summary>
    public static bool IsQueryable(string fileName) => ReaderFor(fileName) != null;

    /// <summary>
    /// The reader a file name opens with, or null when it isn't queryable.
    /// Compression suffixes come off first — DuckDB sniffs them, and the series
    /// export is `.json.gz`.
    /// </summary>
    public static string? ReaderFor(string fileName)
    {
        // Lowercasing first makes ".PARQUET" and ".Gz" match the lowercase table below.
        var name = fileName.ToLowerInvariant();
        // Only one pass per suffix, in this order: "a.csv.zst.gz" loses ".gz" but keeps ".zst",
        // since ".zst" was already checked and so reads as not queryable.
        foreach (var suffix in new[] { ".gz", ".zst" })
            if (name.EndsWith(suffix, StringComparison.Ordinal))
                name = name[..^suffix.Length];
        return Path.GetExtension(name) switch
        {
            ".parquet" or ".parq" => "read_parquet",
            ".csv" or ".tsv" => "read_csv",
            ".avro" => "read_avro",
            ".json" or ".jsonl" or ".ndjson" => "read_json",
            _ => null
        };
    }

    /// <summary>
    /// Everything in the file, at <see cref="DefaultLimit"/>.
    /// </summary>
    public static string SelectFile(string fileName, string url)
    {
        // Callers that skip IsQueryable still get a statement; unknown types are read as CSV.
        var reader = ReaderFor(fileName) ?? "read_csv";
        // The URL goes in as a quoted literal, so a quote in a key name can't end the string
        // early.
        return $"SELECT *\nFROM {reader}({Literal(url)})\nLIMIT {DefaultLimit};";
    }

    /// <summary>
    /// A single-quoted literal with embedded quotes doubled.
    /// </summary>
    public static string Literal(string value) =>
        "'" + value.Replace("'", "''", StringComparison.Ordinal) + "'";

    /// <summary>
    /// `CREATE OR REPLACE SECRET` for the provider's credentials.
    /// </summary>
    public static string CreateSecret(string name, QueryCredentials credentials)
    {
        var options = new List<(string Key, string Value)>();
        switch (credentials)
        {
            case S3QueryCredentials s3:
                options.Add(("TYPE", "s3"));
                // Falling back to the SDK's chain leaves both null — the chain is
                // the same one the main client uses, and DuckDB's own provider
                // chain doesn't reach the default profile.
                if (!string.IsNullOrEmpty(s3.KeyId))
                {
                    options.Add(("KEY_ID", Literal(s3.KeyId)));
                    // A key id without a secret still emits SECRET as an empty literal, so the
                    // statement stays well formed.
                    options.Add(("SECRET", Literal(s3.Secret ?? "")));
                }
                if (!string.IsNullOrEmpty(s3.SessionToken))
                    options.Add(("SESSION_TOKEN", Literal(s3.SessionToken)));
                options.Add(("REGION", Literal(s3.Region)));
                if (!string.IsNullOrEmpty(s3.Endpoint))
                    options.Add(("ENDPOINT", Literal(s3.Endpoint)));
                // Path style puts the bucket in the URL path, which custom endpoints usually need;
                // otherwise the bucket is part of the host.
                options.Add(("URL_STYLE", Literal(s3.PathStyle ? "path" : "vhost")));
                options.Add(("USE_SSL", s3.UseSsl ? "true" : "false"));
                break;

            case AzureQueryCredentials azure:
                options.Add(("TYPE", "azure"));
                options.Add(("CONNECTION_STRING", Literal(azure.ConnectionString)));
                break;
        }
        // Each known credentials type adds at least TYPE, so an empty list means a type this
        // switch doesn't handle; a null credentials value would throw NullReferenceException here
        // instead.
        if (options.Count == 0) throw new NotSupportedException(credentials.GetType().Name);

        // The secret name is quoted as an identifier, so any caller-chosen name is accepted as is.
        var sql = new StringBuilder("CREATE OR REPLACE SECRET ")
            .Append(Identifier(name)).Append(" (");
        sql.AppendJoin(", ", options.Select(v => v.Key + " " + v.Value));
        return sql.Append(')').ToString();
    }

    /// <summary>
    /// A double-quoted identifier with embedded quotes doubled.
    /// </summary>
    public static string Identifier(string name) =>
        "\"" + name.Replace("\"", "\"\"", StringComparison.Ordinal) + "\"";
}
