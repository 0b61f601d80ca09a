using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using S3FastBrowser.Core.Query;

namespace S3FastBrowser.Core.Copilot
{
    /// <summary>The file the copilot writes SQL against: the schema and a few sample rows. All of it comes from the user's file, so the prompt marks it as data.</summary>
    public sealed record SqlCopilotContext(
        string Reader,
        string Url,
        IReadOnlyList<QueryColumn> Columns,
        int OmittedColumns,
        IReadOnlyList<string[]>? SampleRows)
    {
        /// <summary>The FROM clause the statement starts from: the reader applied to the file's URL as a literal.</summary>
        public string FromClause => $"FROM {Reader}({QuerySql.Literal(Url)})";
    }

    /// <summary>
    /// Builds the copilot's view of a file from DuckDB's own description of it, so the schema in
    /// the prompt matches what the FROM clause will read.
    /// </summary>
    public static class SqlCopilotContextBuilder
    {
        /// <summary>Columns beyond this go into <see cref="SqlCopilotContext.OmittedColumns"/> instead of the prompt.</summary>
        public const int MaxColumns = 200;

        /// <summary>Sample rows beyond this are never requested.</summary>
        public const int MaxSampleRows = 5;

        /// <summary>Longer cell values are cut: the copilot needs their shape, not their whole content.</summary>
        public const int MaxValueLength = 100;

        /// <summary>
        /// Describes <paramref name="url"/> through <paramref name="session"/> and, when <paramref name="sampleRows"/> is set,
        /// reads its first rows.
        /// </summary>
        public static SqlCopilotContext Build(DuckDbSession session, string reader, string url, bool sampleRows, CancellationToken ct)
        {
            var from = reader + "(" + QuerySql.Literal(url) + ")";

            // DESCRIBE returns one row per column, so the row cap only bounds very wide files;
            // columns past MaxColumns are still counted in OmittedColumns.
            var schema = session.Execute("DESCRIBE SELECT * FROM " + from, 100_000, ct);
            // Looks the columns up by name and falls back to the first two positions when the
            // result names them differently.
            var nameIndex = IndexOf(schema.Columns, "column_name", 0);
            var typeIndex = IndexOf(schema.Columns, "column_type", 1);
            // A null name or type becomes an empty string, so every listed column still yields a
            // line in the prompt.
            var all = schema.Rows.Select(row => new QueryColumn(row[nameIndex] ?? string.Empty, row[typeIndex] ?? string.Empty)).ToList();
            // With 250 columns the first 200 are kept and OmittedColumns is 50.
            var columns = all.Count > MaxColumns ? all.GetRange(0, MaxColumns) : all;

            IReadOnlyList<string[]>? samples = null;
            // A file with no columns gets no sample query, so SampleRows stays null and the prompt
            // has no sample section.
            if (sampleRows && columns.Count > 0)
            {
                // The same columns the schema lists, so the values of a sample row line up with that schema.
                var select = columns.Count == all.Count ? "*" : string.Join(", ", columns.Select(c => QuerySql.Identifier(c.Name)));
                // The LIMIT and the row cap of Execute both use MaxSampleRows, so at most five
                // rows come back.
                var sampled = session.Execute($"SELECT {select} FROM {from} LIMIT {MaxSampleRows}", MaxSampleRows, ct);
                samples = sampled.Rows.Select(row => row.Select(Truncate).ToArray()).ToList();
            }

            return new SqlCopilotContext(reader, url, columns, all.Count - columns.Count, samples);
        }

        private static int IndexOf(IReadOnlyList<QueryColumn> columns, string name, int fallback)
        {
            for (var i = 0; i < columns.Count; i++)
                if (columns[i].Name.Equals(name, StringComparison.OrdinalIgnoreCase)) return i;
            // Only reached when no column matches the name, ignoring case.
            return fallback;
        }

        /// <summary>Cuts a value longer than <see cref="MaxValueLength"/> without splitting a surrogate pair.</summary>
        internal static string? Truncate(string? value) =>
            value == null || value.Length <= MaxValueLength ? value : value[..(char.IsHighSurrogate(value[MaxValueLength - 1]) ? MaxValueLength - 1 : MaxValueLength)] + "…";
    }
}
