using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace S3FastBrowser.Core.Licensing;

/// <summary>
/// Sačinjava ključ: „VYSU1." + base64url(tijelo JSON) + „." + base64url(64-bajtni Ed25519 potpis).
/// Potpis pokriva točno bajtove tijela kakvi su primljeni (tijelo se ne ponovno serijalizira). Nevalidan ključ
/// se javlja kao <see cref="LicenseStatus.Malformed"/> ili kao <see cref="LicenseStatus.BadSignature"/>
/// (provjera ne uspije ni na jednom od javnih ključeva).
/// </summary>
public static class LicenseKey
{
    public const string Prefix = "VYSU1";

    /// <summary>Proizvod koji pripada ovoj aplikaciji. Ključ za drugi proizvod odbija se s
    /// <see cref="LicenseStatus.WrongProduct"/>.</summary>
    public const string Product = "s3fastbrowser";

    /// <summary>Proizvod paketa — ključ paketa također otključava aplikaciju.</summary>
    public const string SuiteProduct = "suite";

    /// <summary>Prefiks identifikatora probne licence.</summary>
    public const string TrialIdPrefix = "TRIAL-";

    /// <summary>Javni ključevi kojima se potpis ključa smije provjeriti. Ključ koji nijedan od njih ne potvrdi je
    /// <see cref="LicenseStatus.BadSignature"/>.</summary>
    public static IReadOnlyList<string> PublicKeys { get; } =
    [
        "688dcf70fb7463ae5d149921a072d4a750aeda37fc5dd8739ed54c1d02db3b90",
    ];

    /// <summary>Prihvaćaju li se test ključevi (bez oznake live); u izdanju nikad.</summary>
    public const bool AcceptTestKeys = false;

    /// <summary>Proizvod jest naš ili paket (kupljena suite licenca ponaša se kao naša).</summary>
    public static bool IsAcceptedProduct(string product) => product == Product || product == SuiteProduct;

    /// <summary>Ukloni razmake — ključ se može unijeti s razmacima ili u više redaka.</summary>
    public static string Normalize(string? key) =>
        key is null ? string.Empty : string.Concat(key.Where(c => !char.IsWhiteSpace(c)));

    public static LicenseCheck Check(string? key, DateTimeOffset now) => Check(key, now, PublicKeys, false);

    public static LicenseCheck Check(string? key, DateTimeOffset now, IReadOnlyList<string> publicKeys, bool acceptTestKeys)
    {
        // Whitespace is removed before anything else, so a key pasted over several lines checks
        // the same as one typed on a single line.
        key = Normalize(key);
        // An empty key is reported as Missing rather than Malformed, so callers can tell "nothing
        // entered" apart from "entered but broken".
        if (key.Length == 0) return new(LicenseStatus.Missing, null);

        var parts = key.Split('.');
        if (parts.Length != 3 || parts[0] != Prefix) return new(LicenseStatus.Malformed, null);

        var body = FromBase64Url(parts[1]);
        var signature = FromBase64Url(parts[2]);
        // An Ed25519 signature is always 64 bytes; any other length is rejected here, before any
        // public key is tried.
        if (body is null || signature is null || signature.Length != 64) return new(LicenseStatus.Malformed, null);

        // The signature is checked against the body bytes exactly as decoded, before they are
        // parsed. Any change to the body, even whitespace in the JSON, fails every key.
        if (!publicKeys.Any(pk => Verify(body, signature, pk))) return new(LicenseStatus.BadSignature, null);

        var payload = Parse(body);
        if (payload is null) return new(LicenseStatus.Malformed, null);
        // Payloads that fail the product or live checks are still returned, so callers can show
        // who the key was issued to.
        if (!IsAcceptedProduct(payload.Product)) return new(LicenseStatus.WrongProduct, payload);
        if (!payload.Live && !acceptTestKeys) return new(LicenseStatus.TestKeyNotAccepted, payload);
        // A key whose expiry equals now already counts as Expired.
        return new(payload.ExpiresAt <= now ? LicenseStatus.Expired : LicenseStatus.Valid, payload);
    }

    private static bool Verify(byte[] body, byte[] signature, string publicKeyHex)
    {
        try
        {
            var key = Convert.FromHexString(publicKeyHex);
            // A public key that is not 32 bytes fails only that key, so a bad entry in the list
            // does not stop the other keys being tried.
            if (key.Length != 32) return false;
            var verifier = new Ed25519Signer();
            verifier.Init(false, new Ed25519PublicKeyParameters(key, 0));
            verifier.BlockUpdate(body, 0, body.Length);
            return verifier.VerifySignature(signature);
        }
        catch (Exception e) when (e is FormatException or ArgumentException) { return false; }
    }

    private static LicensePayload? Parse(byte[] body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            // Dodatna polja u tijelu se zanemaruju.
            if (root.ValueKind != JsonValueKind.Object ||
                !root.TryGetProperty("v", out var version) || version.ValueKind != JsonValueKind.Number ||
                !version.TryGetInt32(out var v) || v != 1) return null;
            var id = String(root, "id");
            var product = String(root, "product");
            var expires = Date(root, "expires_at");
            if (string.IsNullOrEmpty(id) || string.IsNullOrEmpty(product) || expires is null) return null;
            return new LicensePayload(
                id,
                product,
                String(root, "holder") ?? string.Empty,
                String(root, "email") ?? string.Empty,
                Live: root.TryGetProperty("live", out var live) && live.ValueKind == JsonValueKind.True,
                IssuedAt: Date(root, "issued_at") ?? DateTimeOffset.MinValue,
                ExpiresAt: expires.Value);
        }
        catch (JsonException) { return null; }
    }

    private static string? String(JsonElement root, string name) =>
        root.TryGetProperty(name, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;

    private static DateTimeOffset? Date(JsonElement root, string name) =>
        DateTimeOffset.TryParse(String(root, name), System.Globalization.CultureInfo.InvariantCulture,
            System.Globalization.DateTimeStyles.AssumeUniversal, out var d)
            ? d : null;

    private static byte[]? FromBase64Url(string text)
    {
        // The standard '+', '/' and '=' characters are rejected, so only the unpadded url-safe
        // form is accepted.
        if (text.Length == 0 ||
            !text.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')) return null;
        var s = new StringBuilder(text.Length + 3).Append(text).Replace('-', '+').Replace('_', '/');
        // Padding is added back up to a multiple of 4. For example, a length of 10 gets (4 - 2) %
        // 4 = 2 '=' characters, and a length of 12 gets none.
        s.Append('=', (4 - s.Length % 4) % 4);
        try { return Convert.FromBase64String(s.ToString()); }
        catch (FormatException) { return null; }
    }
}
