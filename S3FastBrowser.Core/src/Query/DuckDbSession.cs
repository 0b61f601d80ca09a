using System.Collections;
using System.Diagnostics;
using System.Globalization;
using System.Text;
using DuckDB.NET.Data;
using DuckDB.NET.Native;

namespace S3FastBrowser.Core.Query;

/// <summary>
/// The single DuckDB connection the SQL tab shares for the whole session.
///
/// Extensions are installed and loaded on first use rather than preinstalled
/// by the application: the tab costs nothing until it's opened, and an
/// extension that fails to download surfaces as a query error rather than a
/// dead app.
/// </summary>
public sealed class DuckDbSession : IDisposable
{
    private const string SecretName = "vbrowser_connection";

    private readonly DuckDBConnection _connection;
    private readonly HashSet<string> _loaded = new(StringComparer.Ordinal);
    private string? _proxyKey;

    public DuckDbSession()
    {
        _connection = new DuckDBConnection("DataSource=:memory:");
        _connection.Open();

        // Let DuckDB install and load a known extension on first use instead
        // of installing each one eagerly.
        Run("SET autoinstall_known_extensions = true");
        Run("SET autoload_known_extensions = true");
    }

    private static readonly Lazy<string> Version = new(() =>
    {
        // A throwaway session, disposed right after, so asking for the version never touches the
        // shared connection's settings.
        using var probe = new DuckDbSession();
        using var command = probe._connection.CreateCommand();
        command.CommandText = "SELECT version()";
        return command.ExecuteScalar()?.ToString() ?? "?";
    });

    /// <summary>The bundled DuckDB engine version — shown on the tab.</summary>
    public static string EngineVersion => Version.Value;

    /// <summary>
    /// DuckDB's own view of the running statement, 0-100, or null when it has
    /// no estimate to offer.
    /// </summary>
    public double? Progress
    {
        get
        {
            try
            {
                DuckDBQueryProgress p = _connection.GetQueryProgress();

                // A negative percentage means DuckDB has no estimate; any failure reading it also
                // maps to null so polling never throws.
                return p.Percentage >= 0 ? p.Percentage : null;
            }
            catch
            {
                return null;
            }
        }
    }

    /// <summary>The site DuckDB installs its extensions from.</summary>
    public static Uri ExtensionRepository { get; } = new("http://extensions.duckdb.org/");

    /// <summary>
    /// Creates the secret a target needs, and points the extensions at the
    /// proxy the application is configured with.
    /// </summary>
    public void Configure(QueryAccess access, QueryProxy? extensionProxy, QueryProxy? dataProxy)
    {
        bool azure = access.Credentials is AzureQueryCredentials;

        // The credentials, or failing them the URL's scheme, decide which
        // extension is needed.
        string? extension =
            access.Credentials is S3QueryCredentials ? "httpfs"
            : access.Credentials is AzureQueryCredentials ? "azure"
            : access.Url.StartsWith("http", StringComparison.OrdinalIgnoreCase) ? "httpfs"
            : null;

        // The extension proxy is applied only while an extension is still unloaded; afterwards the
        // storage proxy stays on the connection.
        if (extension != null && !_loaded.Contains(extension))
        {
            // The extension itself must not be routed through the data proxy
            // — extensions.duckdb.org is an internet host — while storage
            // requests must be. So the proxy on the connection flips around
            // every download.
            ApplyProxy(extensionProxy, azure: false);
            Load(extension);
        }

        // Always reapply the storage proxy last, since the extension download may have switched
        // it.
        ApplyProxy(dataProxy, azure);

        if (access.Credentials is { } credentials)
            Run(QuerySql.CreateSecret(SecretName, credentials));
    }

    private void ApplyProxy(QueryProxy? proxy, bool azure)
    {
        // An empty key stands for "no proxy", so a session that never had one skips the reset, and
        // the azure flag is part of the key so switching target kind reapplies the Azure settings;
        // the password is part of it too, so a changed password is applied.
        string key = proxy == null ? string.Empty : $"{proxy.Address}|{proxy.User}|{proxy.Password}|{azure}";

        if (key == _proxyKey)
            return;

        if (proxy == null)
        {
            // Clear the proxy only if one was set before; a null key means nothing was ever
            // applied.
            if (_proxyKey != null)
                Run("SET http_proxy = ''");
            // The Azure extension keeps its own proxy, which is cleared as well once it is loaded.
            if (_proxyKey != null && _loaded.Contains("azure"))
                Run("SET azure_http_proxy = ''");
        }
        else
        {
            Run($"SET http_proxy = {QuerySql.Literal(proxy.Address)}");

            if (proxy.User != null)
            {
                Run($"SET http_proxy_username = {QuerySql.Literal(proxy.User)}");
                Run($"SET http_proxy_password = {QuerySql.Literal(proxy.Password ?? string.Empty)}");
            }

            if (azure)
            {
                // The Azure settings take a full URL while http_proxy takes the bare address,
                // hence the added scheme.
                Run($"SET azure_http_proxy = {QuerySql.Literal("http://" + proxy.Address)}");

                if (proxy.User != null)
                {
                    Run($"SET azure_proxy_user_name = {QuerySql.Literal(proxy.User)}");
                    Run($"SET azure_proxy_password = {QuerySql.Literal(proxy.Password ?? string.Empty)}");
                }
            }
        }

        // Record the key only after every SET succeeded, so a failure leaves the next call to try
        // again.
        _proxyKey = key;
    }

    private void Load(string extension)
    {
        // Add before running, so a repeat call is a no-op; on failure the name is removed so the
        // next Configure retries the download.
        if (!_loaded.Add(extension))
            return;

        // INSTALL is a no-op when the extension is already in the local
        // repository, so it's safe to run on every fresh session.
        try
        {
            Run($"INSTALL {extension}");
            Run($"LOAD {extension}");
        }
        catch
        {
            _loaded.Remove(extension);
            throw;
        }
    }

    private void Run(string sql)
    {
        using var command = _connection.CreateCommand();
        command.CommandText = sql;
        command.ExecuteNonQuery();
    }

    public QueryResult Execute(string sql, int maxRows, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();

        var stopwatch = Stopwatch.StartNew();

        try
        {
            using DuckDBCommand command = _connection.CreateCommand();
            command.CommandText = sql;

            using CancellationTokenRegistration _ =
                ct.Register(() => command.Cancel());

            using DuckDBDataReader reader = command.ExecuteReader();

            var columns = new List<QueryColumn>(reader.FieldCount);
            for (int ordinal = 0; ordinal < reader.FieldCount; ordinal++)
                columns.Add(new QueryColumn(reader.GetName(ordinal), reader.GetDataTypeName(ordinal).ToUpperInvariant()));

            var rows = new List<string[]>();
            bool truncated = false;

            // A statement with no result set — CREATE SECRET, for instance —
            // still has a reader, and must not be read as though it had one.
            if (columns.Count > 0)
            {
                while (reader.Read())
                {
                    // Reading one row past the limit is how truncation is detected: with maxRows
                    // 1000, the 1001st successful Read sets Truncated and is discarded.
                    if (rows.Count >= maxRows)
                    {
                        truncated = true;
                        break;
                    }

                    var row = new string?[columns.Count];
                    for (int ordinal = 0; ordinal < row.Length; ordinal++)
                        row[ordinal] = ReadText(reader, ordinal);

                    rows.Add(row);

                    // Checked per row as well, because Cancel may not stop a reader that is
                    // already streaming buffered rows.
                    ct.ThrowIfCancellationRequested();
                }
            }

            return new QueryResult(
                columns,
                rows,
                truncated,
                columns.Count == 0 ? reader.RecordsAffected : -1,
                stopwatch.Elapsed);
        }
        catch (Exception) when (ct.IsCancellationRequested)
        {
            throw new OperationCanceledException(ct);
        }
    }

    /// <summary>
    /// Every value is pulled as text. The grid is text, so each value is
    /// formatted invariantly, and a type the driver can't present shows as its
    /// type name.
    /// </summary>
    private static string? ReadText(DuckDBDataReader reader, int ordinal)
    {
        if (reader.IsDBNull(ordinal))
            return null;

        try
        {
            return Format(reader.GetValue(ordinal));
        }
        catch (Exception ex) when (ex is InvalidCastException or NotSupportedException or NotImplementedException or ArgumentException)
        {
            // A column type the driver can't present — still something worth a cell.
            return $"<{reader.GetDataTypeName(ordinal)}>";
        }
    }

    public static string Format(object? value) => value switch
    {
        null or DBNull => null,
        string text => text,
        DateTime dateTime =>
            dateTime.TimeOfDay == TimeSpan.Zero && dateTime.Kind == DateTimeKind.Unspecified
                ? dateTime.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture)
                : dateTime.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture).TrimEnd('.'),
        DateTimeOffset dateTimeOffset => dateTimeOffset.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFFzzz", CultureInfo.InvariantCulture),
        DateOnly date => date.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture),
        TimeOnly time => time.ToString("HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture).TrimEnd('.'),
        bool boolean => boolean ? "true" : "false",
        byte[] bytes => FormatBytes(bytes),
        float single => single.ToString("R", CultureInfo.InvariantCulture),
        double real => real.ToString("R", CultureInfo.InvariantCulture),
        IFormattable formattable => formattable.ToString(null, CultureInfo.InvariantCulture),
        IDictionary dictionary =>
            "{" + string.Join(", ", dictionary.Keys.Cast<object>().Select(k => Format(k) + ": " + Quote(dictionary[k]))) + "}",
        System.Collections.IEnumerable enumerable =>
            "[" + string.Join(", ", enumerable.Cast<object?>().Select(Quote)) + "]",
        _ => FormatObject(value)
    };

    /// <summary>
    /// Strings inside lists and maps are quoted so 'a, b' reads as one element, and a null element
    /// shows as NULL.
    /// </summary>
    private static string Quote(object? value) =>
        value is string text ? "'" + text + "'" : Format(value) ?? "NULL";

    /// <summary>0x followed by up to 64 bytes of hex, then the full length.</summary>
    private static string FormatBytes(byte[] bytes)
    {
        // At most 64 bytes are hex-encoded; a 100-byte value shows 128 hex digits then "… (100
        // bytes)".
        string head = Convert.ToHexString(bytes, 0, Math.Min(bytes.Length, 64));

        return bytes.Length <= 64 ? "0x" + head : $"0x{head}… ({bytes.Length} bytes)";
    }

    /// <summary>A struct or other value, as its property names and values.</summary>
    private static string FormatObject(object value)
    {
        var properties = value.GetType().GetProperties();
        // A value without properties falls back to ToString.
        if (properties.Length == 0)
            return value.ToString() ?? string.Empty;

        var result = new StringBuilder("{");
        result.AppendJoin(", ", properties.Select(p => p.Name + ": " + Quote(p.GetValue(value))));
        return result.Append('}').ToString();
    }

    public void Dispose() => _connection.Dispose();
}
