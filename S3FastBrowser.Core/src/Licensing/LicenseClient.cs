/*
 * Sends trial requests and license-key renewals to the licensing site and turns each HTTP status
 * and JSON body into an outcome record; it also builds page links from the same base URL. Both
 * calls follow the same path. Each one links the caller's token to its own timeout and posts JSON.
 * Any 5xx status is handled before the status switch, and only the "key" field is read from a 200
 * body. Cancellation by the caller is rethrown. A timeout, a network error or a parse error
 * becomes a Failed outcome instead.
 */
using S3FastBrowser.Core.Localization;
using System.Globalization;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;

namespace S3FastBrowser.Core.Licensing;

/// <summary>
/// Chamadas ao site que <em>alimentam</em> o client: o trial (<see cref="RequestTrialAsync"/>) e a renovação
/// (<see cref="RefreshAsync"/> → <c>POST /api/license/refresh</c>).
/// Os links (comprar, recuperar) são montados ao lado.
/// </summary>
public sealed class LicenseClient(HttpClient http, string siteUrl, TimeSpan? timeout = null, TimeSpan? trialTimeout = null)
{
    public const string DefaultSiteUrl = "https://licensing.example";

    /// <summary>Timeout das chamadas em background (renovação periódica) — folgado: não há pressa.</summary>
    public static readonly TimeSpan DefaultTimeout = TimeSpan.FromSeconds(15);

    /// <summary>Timeout do trial — é um clique do usuário esperando, então é curto de propósito.</summary>
    public static readonly TimeSpan DefaultTrialTimeout = TimeSpan.FromSeconds(8);

    public string SiteUrl { get; } = (string.IsNullOrWhiteSpace(siteUrl) ? DefaultSiteUrl : siteUrl.Trim()).TrimEnd('/');

    /// <summary>
    /// A null timeout argument uses the matching default; the trial call uses the shorter one.
    /// </summary>
    private readonly TimeSpan _timeout = timeout ?? DefaultTimeout;
    private readonly TimeSpan _trialTimeout = trialTimeout ?? DefaultTrialTimeout;

    /// <summary>
    /// The language code is inserted as given and is not checked against supported languages.
    /// </summary>
    public string ProductPageUrl(string language) => $"{SiteUrl}/{language}/products/{LicenseKey.Product}";

    public string RecoverPageUrl(string language) => $"{SiteUrl}/{language}/license";

    public string PricingPageUrl => $"{SiteUrl}/pricing";

    /// <summary>
    /// Solicita a chave de trial ao site (<c>POST /api/license/trial</c>).
    /// </summary>
    public async Task<TrialResult> RequestTrialAsync(string machine, string locale, string version, CancellationToken ct = default)
    {
        // The linked source cancels when either the caller's token fires or the trial timeout
        // elapses, and that covers both the POST and the body read.
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_trialTimeout);
        try
        {
            var body = new { product = LicenseKey.Product, machine, locale, version };
            using var response = await http.PostAsJsonAsync($"{SiteUrl}/api/license/trial", body, cts.Token).ConfigureAwait(false);
            // Every status of 500 or above maps to Unavailable here, so the switch below only sees
            // lower codes.
            if ((int)response.StatusCode >= 500)
            {
                return new TrialResult(TrialOutcome.Unavailable);
            }

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    var node = await response.Content.ReadFromJsonAsync<JsonElement>(cts.Token).ConfigureAwait(false);
                    // A 200 response counts as issued only if the body is an object with a string
                    // "key"; otherwise it is Failed.
                    if (node.ValueKind != JsonValueKind.Object
                        || !node.TryGetProperty("key", out var keyNode)
                        || keyNode.ValueKind != JsonValueKind.String)
                    {
                        return new TrialResult(TrialOutcome.Failed);
                    }
                    // "expires_at" is optional; a missing, non-string or unparseable value yields
                    // null, and a value without an offset is read as UTC.
                    DateTimeOffset? expiresAt = node.TryGetProperty("expires_at", out var expNode)
                        && expNode.ValueKind == JsonValueKind.String
                        && DateTimeOffset.TryParse(expNode.GetString(), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var parsed)
                            ? parsed
                            : null;
                    // Only a JSON literal true counts; the string "true" or a missing field gives
                    // false.
                    var started = node.TryGetProperty("started", out var startedNode) && startedNode.ValueKind == JsonValueKind.True;
                    return new TrialResult(TrialOutcome.Issued, keyNode.GetString(), expiresAt, started);
                case HttpStatusCode.BadRequest: return new TrialResult(TrialOutcome.InvalidRequest);
                case HttpStatusCode.TooManyRequests: return new TrialResult(TrialOutcome.RateLimited);
                default: return new TrialResult(TrialOutcome.Failed);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // The filter checks only the caller's token, so a cancellation from the timeout alone
            // skips this clause and becomes Failed below.
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or NotSupportedException)
        {
            // Any other exception type is not caught and reaches the caller.
            return new TrialResult(TrialOutcome.Failed);
        }
    }

    /// <summary>
    /// Posts {"key": key} with the longer background timeout; the status mapping differs from the
    /// trial call.
    /// </summary>
    public async Task<RefreshResult> RefreshAsync(string key, CancellationToken ct = default)
    {
        using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        cts.CancelAfter(_timeout);
        try
        {
            var url = $"{SiteUrl}/api/license/refresh";
            using var response = await http.PostAsJsonAsync(url, new { key }, cts.Token).ConfigureAwait(false);

            // 5xx é problema do servidor: não é veredito sobre a chave (quedas curtas), não bloqueia.
            if ((int)response.StatusCode >= 500)
            {
                return new RefreshResult(RefreshOutcome.RetryLater);
            }

            switch (response.StatusCode)
            {
                case HttpStatusCode.OK:
                    var node = await response.Content.ReadFromJsonAsync<JsonElement>(cts.Token).ConfigureAwait(false);
                    // A 200 body without a string "key" is reported as Failed, not Renewed.
                    return node.ValueKind == JsonValueKind.Object && node.TryGetProperty("key", out var k) && k.ValueKind == JsonValueKind.String
                        ? new RefreshResult(RefreshOutcome.Renewed, k.GetString())
                        : new RefreshResult(RefreshOutcome.Failed);
                // Rate limiting is treated like a server outage: a reason to retry, not a verdict
                // on the key.
                case HttpStatusCode.TooManyRequests: return new RefreshResult(RefreshOutcome.RetryLater);
                // 402 means the key is no longer active, 400 means it is malformed, and 404 means
                // it is unknown to the site.
                case HttpStatusCode.PaymentRequired: return new RefreshResult(RefreshOutcome.Inactive);
                case HttpStatusCode.BadRequest: return new RefreshResult(RefreshOutcome.InvalidKey);
                case HttpStatusCode.NotFound: return new RefreshResult(RefreshOutcome.NotFound);
                default: return new RefreshResult(RefreshOutcome.Failed);
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            throw;
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or JsonException or NotSupportedException)
        {
            return new RefreshResult(RefreshOutcome.Failed);
        }
    }
}
