using S3FastBrowser.Core.Models;

namespace S3FastBrowser.Core.Util;

// Proxies are a process-wide concern (HttpClient.DefaultProxy), so applying the transfer settings
// replaces the process default again. Capturing the OS proxy once and restoring it on "System"
// keeps both directions clean.
public static class ProxyConfig
{
    /// <summary>
    /// Static initialisation runs before Apply's first assignment, so this always holds the OS
    /// default rather than a proxy set here.
    /// </summary>
    private static readonly System.Net.IWebProxy SystemProxy = System.Net.Http.HttpClient.DefaultProxy;

    public static void Apply(TransferSettings settings) => System.Net.Http.HttpClient.DefaultProxy = Build(settings);

    public static System.Net.IWebProxy Build(TransferSettings settings)
    {
        switch (settings.ProxyMode)
        {
            case ProxyMode.None:
                // A WebProxy without an address sends every request direct.
                return new System.Net.WebProxy();
            // Manual with a blank URL falls through to the system proxy.
            case ProxyMode.Manual when !string.IsNullOrWhiteSpace(settings.ProxyUrl):
            {
                string url = settings.ProxyUrl.Trim();
                // A bare "host:8080" would otherwise parse with "host" as the scheme.
                if (!url.Contains("://", StringComparison.Ordinal)) url = $"http://{url}";
                // Entries split on ';' or ','; "*.corp" becomes "^([a-z]+://)?.*\.corp(:\d+)?$",
                // allowing any scheme and port.
                var bypass = (settings.ProxyBypass ?? "").Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                    .Select(WildcardToRegex).ToArray();
                // true bypasses the proxy for local addresses.
                return new System.Net.WebProxy(new Uri(url), true, bypass)
                {
                    Credentials = string.IsNullOrWhiteSpace(settings.ProxyUser)
                        ? System.Net.CredentialCache.DefaultNetworkCredentials
                        : new System.Net.NetworkCredential(settings.ProxyUser.Trim(), settings.ProxyPassword ?? "")
                };
            }
            default:
                // A proxy without credentials picks up the user's Windows credentials instead of prompting.
                if (SystemProxy.Credentials is null)
                    SystemProxy.Credentials = System.Net.CredentialCache.DefaultNetworkCredentials;
                return SystemProxy;
        }
    }

    // The proxy a query should go through for the target, or null when it goes direct.
    public static Query.QueryProxy? ForQuery(TransferSettings settings, Uri target)
    {
        System.Net.IWebProxy proxy = Build(settings);
        // GetProxy returning the target itself means the request goes direct.
        if (proxy.IsBypassed(target) || proxy.GetProxy(target) is not { } proxyUri || proxyUri == target) return null;
        System.Net.NetworkCredential? credential = proxy.Credentials?.GetCredential(proxyUri, "Basic");
        string? user = string.IsNullOrEmpty(credential?.UserName) ? null : credential!.UserName;
        // Only host and port are passed on; the proxy URL's scheme is dropped, and a password is
        // sent only with a user name.
        return new Query.QueryProxy($"{proxyUri.Host}:{proxyUri.Port}", user, user is null ? null : credential!.Password);
    }

    private static string WildcardToRegex(string pattern) =>
        "^([a-z]+://)?" +
        System.Text.RegularExpressions.Regex.Escape(pattern).Replace("\\*", ".*", StringComparison.Ordinal) +
        "(:\\d+)?$";
}
