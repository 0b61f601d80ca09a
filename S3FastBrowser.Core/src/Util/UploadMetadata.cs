/*
 * Parses user-entered metadata written as key=value entries, separated by newlines or semicolons,
 * and checks the keys against S3 or Azure naming rules.
 */
using System.Text.RegularExpressions;

namespace S3FastBrowser.Core.Util;

public static partial class UploadMetadata
{
    public static Dictionary<string, string> Parse(string? text)
    {
        Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);
        if (string.IsNullOrWhiteSpace(text)) return values;
        // Entries are trimmed, and empty ones are dropped.
        foreach (string raw in text.Split(['\n', ';'], StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            int split = raw.IndexOf('=');
            // Entries with no '=' or with an empty key are skipped.
            if (split <= 0) continue;
            // The text is split at the first '=', so values may contain '='. Keys match
            // case-insensitively and a later entry overwrites an earlier one: "a=1; A=x=y" yields
            // a = "x=y".
            values[raw[..split].Trim()] = raw[(split + 1)..].Trim();
        }
        return values;
    }

    public static string? FindInvalidKey(string? text, bool azure)
    {
        foreach (string key in Parse(text).Keys)
        {
            bool valid = azure ? AzureKey().IsMatch(key) : S3Key().IsMatch(key);
            if (!valid) return key;
        }
        return null;
    }

    [GeneratedRegex("^[A-Za-z0-9._-]+$")]
    private static partial Regex S3Key();

    /// <summary>
    /// Azure keys must start with a letter or underscore and allow no dots or hyphens.
    /// </summary>
    [GeneratedRegex("^[A-Za-z_][A-Za-z0-9_]*$")]
    private static partial Regex AzureKey();
}
