using System.Text.RegularExpressions;

namespace S3FastBrowser.App.Services;

/// <summary>
/// Matches names against a search pattern, ignoring case: <c>*</c> stands for any run of characters
/// and <c>?</c> for one. A pattern without either matches names that contain it.
/// </summary>
public sealed class WildcardMatcher
{
    private readonly Regex _regex;

    public WildcardMatcher(string pattern)
    {
        pattern = pattern.Trim();
        if (pattern.IndexOfAny(['*', '?']) < 0) pattern = "*" + pattern + "*";
        var body = Regex.Escape(pattern).Replace(@"\*", ".*").Replace(@"\?", ".");
        _regex = new Regex("^" + body + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant | RegexOptions.Singleline);
    }

    public bool IsMatch(string name) => _regex.IsMatch(name);
}
