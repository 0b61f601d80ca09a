using System.Text;

namespace S3FastBrowser.Core.Query;

/// <summary>
/// Decides whether a statement may run without review: it must be one statement that only reads,
/// and read nothing but the file open in the tab. Comments and string literals are skipped the way
/// DuckDB's parser skips them; anything the scan cannot follow counts as not read-only.
/// </summary>
public static class SqlReadOnly
{
    private enum Kind { Word, Quoted, String, Number, Symbol }

    /// <summary>A token; for strings and quoted identifiers Text is the value with its quotes undone.</summary>
    private readonly record struct Token(Kind Kind, string Text)
    {
        public bool Is(string word) =>
            (Kind == Kind.Word || Kind == Kind.Symbol) && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Words a statement that only reads may start with.</summary>
    private static readonly HashSet<string> ReadStarts = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "WITH", "VALUES", "FROM", "TABLE", "DESCRIBE", "SHOW", "SUMMARIZE",
    };

    /// <summary>Words that write, attach, copy, install or load, set or export, wherever they stand.</summary>
    private static readonly HashSet<string> WriteWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "INSERT", "UPDATE", "DELETE", "MERGE", "UPSERT", "CREATE", "DROP", "ALTER", "TRUNCATE", "COPY",
        "ATTACH", "DETACH", "INSTALL", "LOAD", "PRAGMA", "EXPORT", "IMPORT", "SET", "RESET", "CALL",
        "CHECKPOINT", "VACUUM", "INTO",
    };

    /// <summary>Functions that change the session or the database when called.</summary>
    private static readonly HashSet<string> SideEffectFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "checkpoint", "force_checkpoint", "setseed", "nextval", "load_aws_credentials",
        "enable_logging", "disable_logging", "truncate_duckdb_logs",
    };

    /// <summary>Table functions that produce rows without reading any file.</summary>
    private static readonly HashSet<string> RowFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "range", "generate_series", "unnest",
    };

    /// <summary>Functions that read a table or statement named by a string, which cannot be checked.</summary>
    private static readonly HashSet<string> IndirectReaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "query", "query_table",
    };

    /// <summary>Functions whose FROM is part of their arguments, not a table clause.</summary>
    private static readonly HashSet<string> FromFunctions = new(StringComparer.OrdinalIgnoreCase)
    {
        "EXTRACT", "SUBSTRING", "SUBSTR", "TRIM", "OVERLAY",
    };

    /// <summary>Words that end a FROM clause at their own parenthesis depth.</summary>
    private static readonly HashSet<string> ClauseWords = new(StringComparer.OrdinalIgnoreCase)
    {
        "SELECT", "WHERE", "GROUP", "HAVING", "ORDER", "LIMIT", "OFFSET", "QUALIFY", "WINDOW",
        "UNION", "EXCEPT", "INTERSECT", "VALUES", "RETURNING",
    };

    /// <summary>
    /// True only for a single statement (a trailing semicolon is allowed) that reads: SELECT, WITH,
    /// VALUES, FROM, TABLE, DESCRIBE, SHOW, SUMMARIZE, or EXPLAIN of one of them, with no word or
    /// function anywhere in it that writes or changes the session.
    /// </summary>
    public static bool IsReadOnlyStatement(string sql)
    {
        if (!TryTokenize(sql, out var tokens)) return false;

        int end = tokens.Count;
        while (end > 0 && tokens[end - 1].Is(";")) end--;
        if (end == 0) return false;
        for (int i = 0; i < end; i++)
            if (tokens[i].Is(";")) return false;

        int start = 0;
        while (start < end && tokens[start].Is("(")) start++;
        if (start < end && tokens[start].Is("EXPLAIN"))
        {
            start++;
            if (start < end && (tokens[start].Is("ANALYZE") || tokens[start].Is("ANALYSE"))) start++;
            while (start < end && tokens[start].Is("(")) start++;
        }
        if (start >= end || tokens[start].Kind != Kind.Word || !ReadStarts.Contains(tokens[start].Text)) return false;

        for (int i = 0; i < end; i++)
        {
            if (tokens[i].Kind != Kind.Word) continue;
            if (WriteWords.Contains(tokens[i].Text)) return false;
            if (i + 1 < end && tokens[i + 1].Is("(") && SideEffectFunctions.Contains(tokens[i].Text)) return false;
        }
        return true;
    }

    /// <summary>
    /// True when every file or URL the statement reads is <paramref name="fileUrl"/>: string literals
    /// that stand as tables, and the path argument of the readers (read_csv, read_parquet,
    /// read_json, parquet_scan and the like). A table name other than one of the statement's own
    /// CTEs, a table function that is not known to read nothing, or a path that is not a plain
    /// literal counts as reading something else.
    /// </summary>
    public static bool ReadsOnlyFile(string sql, string fileUrl)
    {
        if (!TryTokenize(sql, out var tokens)) return false;
        var ctes = CteNames(tokens);

        // One frame per open parenthesis: the function it calls (if any) and whether its FROM
        // clause is open, so a comma there introduces another table.
        var frames = new Stack<(string? Call, bool InFrom)>();
        frames.Push((null, false));
        bool statementStart = true;

        for (int i = 0; i < tokens.Count; i++)
        {
            var t = tokens[i];
            if (t.Is("("))
            {
                var call = i > 0 && tokens[i - 1].Kind == Kind.Word ? tokens[i - 1].Text : null;
                frames.Push((call, false));
                continue;
            }
            if (t.Is(")"))
            {
                frames.Pop();
                if (frames.Count == 0) return false;
                continue;
            }
            if (t.Is(";")) { statementStart = true; continue; }

            var frame = frames.Peek();
            bool first = statementStart;
            statementStart = false;

            if (t.Is(","))
            {
                if (frame.InFrom && !IsOnlyFile(tokens, i + 1, fileUrl, ctes)) return false;
                continue;
            }
            if (t.Kind != Kind.Word) continue;

            if (i + 1 < tokens.Count && tokens[i + 1].Is("("))
            {
                if (IndirectReaders.Contains(t.Text)) return false;
                if (IsReader(t.Text) && !ReaderReadsOnly(tokens, i + 2, fileUrl)) return false;
            }

            if (t.Is("FROM"))
            {
                // EXTRACT(year FROM ts), IS DISTINCT FROM x: not a table clause.
                if ((frame.Call is { } c && FromFunctions.Contains(c)) || (i > 0 && tokens[i - 1].Is("DISTINCT"))) continue;
                Replace(frames, (frame.Call, true));
                if (!IsOnlyFile(tokens, i + 1, fileUrl, ctes)) return false;
            }
            else if (t.Is("JOIN") || t.Is("PIVOT") || t.Is("UNPIVOT"))
            {
                Replace(frames, (frame.Call, true));
                if (!IsOnlyFile(tokens, i + 1, fileUrl, ctes)) return false;
            }
            else if (ClauseWords.Contains(t.Text))
            {
                Replace(frames, (frame.Call, false));
            }
            else if (first && (t.Is("DESCRIBE") || t.Is("SUMMARIZE") || t.Is("TABLE") || t.Is("SHOW")))
            {
                if (i + 1 >= tokens.Count) continue;
                var next = tokens[i + 1];
                if (next.Kind == Kind.Word && (ReadStarts.Contains(next.Text) || next.Is("TABLES") || next.Is("DATABASES") || next.Is("ALL")))
                    continue;
                if (!IsOnlyFile(tokens, i + 1, fileUrl, ctes)) return false;
            }
        }
        return true;
    }

    private static void Replace(Stack<(string? Call, bool InFrom)> frames, (string? Call, bool InFrom) frame)
    {
        frames.Pop();
        frames.Push(frame);
    }

    private static bool IsReader(string name) =>
        name.StartsWith("read_", StringComparison.OrdinalIgnoreCase)
        || name.EndsWith("_scan", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("parquet_", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("iceberg_", StringComparison.OrdinalIgnoreCase)
        || name.Equals("sniff_csv", StringComparison.OrdinalIgnoreCase)
        || name.Equals("glob", StringComparison.OrdinalIgnoreCase);

    /// <summary>What stands at <paramref name="i"/> as a table reads nothing but the file.</summary>
    private static bool IsOnlyFile(List<Token> tokens, int i, string fileUrl, HashSet<string> ctes)
    {
        if (i < tokens.Count && tokens[i].Is("LATERAL")) i++;
        if (i >= tokens.Count) return true;
        var t = tokens[i];
        // A subquery or a parenthesised join: its contents are scanned in turn.
        if (t.Is("(")) return true;
        if (t.Kind == Kind.String) return t.Text == fileUrl;
        if (t.Kind != Kind.Word && t.Kind != Kind.Quoted) return false;

        bool call = t.Kind == Kind.Word && i + 1 < tokens.Count && tokens[i + 1].Is("(");
        // A reader's arguments are checked where the scan reaches the call.
        if (call) return IsReader(t.Text) || RowFunctions.Contains(t.Text);
        // A qualified name (schema.table) is never a CTE.
        if (i + 1 < tokens.Count && tokens[i + 1].Is(".")) return false;
        return ctes.Contains(t.Text);
    }

    /// <summary>
    /// The reader's path argument (from <paramref name="i"/>, after its parenthesis) is the file, as
    /// a literal or a list of literals, and every other argument is a named option.
    /// </summary>
    private static bool ReaderReadsOnly(List<Token> tokens, int i, string fileUrl)
    {
        if (i >= tokens.Count) return false;
        if (tokens[i].Kind == Kind.String)
        {
            if (tokens[i].Text != fileUrl) return false;
            i++;
        }
        else if (tokens[i].Is("["))
        {
            i++;
            while (true)
            {
                if (i >= tokens.Count || tokens[i].Kind != Kind.String || tokens[i].Text != fileUrl) return false;
                i++;
                if (i < tokens.Count && tokens[i].Is(",")) { i++; continue; }
                if (i < tokens.Count && tokens[i].Is("]")) { i++; break; }
                return false;
            }
        }
        else return false;

        // The rest up to the closing parenthesis: named options only (name = value, name := value).
        int depth = 0;
        for (; i < tokens.Count; i++)
        {
            var t = tokens[i];
            if (t.Is("(") || t.Is("[") || t.Is("{")) depth++;
            else if (t.Is(")") || t.Is("]") || t.Is("}"))
            {
                if (depth == 0) return t.Is(")");
                depth--;
            }
            else if (depth == 0 && t.Is(","))
            {
                bool named = i + 2 < tokens.Count && tokens[i + 1].Kind == Kind.Word
                    && (tokens[i + 2].Is("=") || (tokens[i + 2].Is(":") && i + 3 < tokens.Count && tokens[i + 3].Is("=")));
                if (!named) return false;
            }
            else if (t.Is(";")) return false;
        }
        return false;
    }

    /// <summary>Names the statement defines for itself: <c>name [(columns)] AS [NOT] [MATERIALIZED] (</c>.</summary>
    private static HashSet<string> CteNames(List<Token> tokens)
    {
        var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        for (int i = 0; i < tokens.Count; i++)
        {
            if (tokens[i].Kind != Kind.Word && tokens[i].Kind != Kind.Quoted) continue;
            int j = i + 1;
            if (j < tokens.Count && tokens[j].Is("("))
            {
                int depth = 0;
                for (; j < tokens.Count; j++)
                {
                    if (tokens[j].Is("(")) depth++;
                    else if (tokens[j].Is(")") && --depth == 0) break;
                }
                j++;
            }
            if (j + 1 < tokens.Count && tokens[j].Is("AS")
                && (tokens[j + 1].Is("(") || tokens[j + 1].Is("MATERIALIZED") || tokens[j + 1].Is("NOT")))
                names.Add(tokens[i].Text);
        }
        return names;
    }

    /// <summary>
    /// Splits the text into tokens, dropping whitespace and comments (<c>--</c>, nested
    /// <c>/* */</c>). Strings ('', E'' with backslash escapes, $tag$ $tag$) and quoted identifiers
    /// are undone; adjacent string literals join into one, as the parser joins them. False when a
    /// string, identifier or comment is left open.
    /// </summary>
    private static bool TryTokenize(string sql, out List<Token> tokens)
    {
        tokens = new List<Token>();
        int n = sql.Length;
        int i = 0;
        while (i < n)
        {
            char c = sql[i];
            char next = i + 1 < n ? sql[i + 1] : '\0';
            if (char.IsWhiteSpace(c)) { i++; continue; }
            if (c == '-' && next == '-')
            {
                while (i < n && sql[i] != '\n') i++;
                continue;
            }
            if (c == '/' && next == '*')
            {
                int depth = 1;
                i += 2;
                while (i < n && depth > 0)
                {
                    if (sql[i] == '/' && i + 1 < n && sql[i + 1] == '*') { depth++; i += 2; }
                    else if (sql[i] == '*' && i + 1 < n && sql[i + 1] == '/') { depth--; i += 2; }
                    else i++;
                }
                if (depth > 0) return false;
                continue;
            }
            if (c == '\'' || ((c == 'e' || c == 'E') && next == '\''))
            {
                bool escapes = c != '\'';
                if (escapes) i++;
                if (!ReadQuoted(sql, ref i, '\'', escapes, out var value)) return false;
                if (tokens.Count > 0 && tokens[^1].Kind == Kind.String)
                    tokens[^1] = new Token(Kind.String, tokens[^1].Text + value);
                else
                    tokens.Add(new Token(Kind.String, value));
                continue;
            }
            if (c == '"')
            {
                if (!ReadQuoted(sql, ref i, '"', false, out var name)) return false;
                tokens.Add(new Token(Kind.Quoted, name));
                continue;
            }
            if (c == '$')
            {
                int tagEnd = i + 1;
                while (tagEnd < n && (char.IsLetterOrDigit(sql[tagEnd]) || sql[tagEnd] == '_')) tagEnd++;
                bool isTag = tagEnd < n && sql[tagEnd] == '$' && (tagEnd == i + 1 || !char.IsDigit(sql[i + 1]));
                if (isTag)
                {
                    var tag = sql[i..(tagEnd + 1)];
                    int close = sql.IndexOf(tag, tagEnd + 1, StringComparison.Ordinal);
                    if (close < 0) return false;
                    var value = sql[(tagEnd + 1)..close];
                    if (tokens.Count > 0 && tokens[^1].Kind == Kind.String)
                        tokens[^1] = new Token(Kind.String, tokens[^1].Text + value);
                    else
                        tokens.Add(new Token(Kind.String, value));
                    i = close + tag.Length;
                    continue;
                }
                // A parameter ($1, $name).
                tokens.Add(new Token(Kind.Symbol, sql[i..tagEnd]));
                i = Math.Max(tagEnd, i + 1);
                continue;
            }
            if (char.IsLetter(c) || c == '_')
            {
                int s = i;
                while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '$')) i++;
                tokens.Add(new Token(Kind.Word, sql[s..i]));
                continue;
            }
            if (char.IsDigit(c))
            {
                int s = i;
                while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '.')) i++;
                tokens.Add(new Token(Kind.Number, sql[s..i]));
                continue;
            }
            tokens.Add(new Token(Kind.Symbol, c.ToString()));
            i++;
        }
        return true;
    }

    /// <summary>
    /// Reads a quoted run starting at the opening quote; a doubled quote stands for one. With
    /// <paramref name="escapes"/>, a backslash escapes the next character; escapes that stand for a
    /// code (\x, \u, octal) are kept marked, so such a value never equals a plain path.
    /// </summary>
    private static bool ReadQuoted(string sql, ref int i, char quote, bool escapes, out string value)
    {
        var sb = new StringBuilder();
        int n = sql.Length;
        i++;
        while (true)
        {
            if (i >= n) { value = string.Empty; return false; }
            char ch = sql[i];
            if (escapes && ch == '\\')
            {
                if (i + 1 >= n) { value = string.Empty; return false; }
                char e = sql[i + 1];
                switch (e)
                {
                    case 'n': sb.Append('\n'); break;
                    case 't': sb.Append('\t'); break;
                    case 'r': sb.Append('\r'); break;
                    case 'b': sb.Append('\b'); break;
                    case 'f': sb.Append('\f'); break;
                    case 'x' or 'u' or 'U' or (>= '0' and <= '7'): sb.Append('\0').Append(e); break;
                    default: sb.Append(e); break;
                }
                i += 2;
                continue;
            }
            if (ch == quote)
            {
                if (i + 1 < n && sql[i + 1] == quote) { sb.Append(quote); i += 2; continue; }
                i++;
                break;
            }
            sb.Append(ch);
            i++;
        }
        value = sb.ToString();
        return true;
    }
}
