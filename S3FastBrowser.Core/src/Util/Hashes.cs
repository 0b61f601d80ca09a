using System.Security.Cryptography;

namespace S3FastBrowser.Core.Util;

public static class Hashes
{
    public static string ToHex(byte[] bytes) => Convert.ToHexString(bytes).ToLowerInvariant();

    // S3/Azure ETags are quoted; normalise the quotes and case away.
    public static string NormalizeETag(string? etag) => etag?.Trim().Trim('"').ToLowerInvariant() ?? "";

    public static int? ParsePartCount(string? etag)
    {
        string e = NormalizeETag(etag);
        int dash = e.LastIndexOf('-');
        // Needs a dash after at least one character, so "abc-3" gives 3 while a plain MD5 ETag or
        // a non-numeric suffix gives null.
        return dash > 0 && int.TryParse(e.AsSpan(dash + 1), out int n) ? n : null;
    }

    // Whether the value has MD5's shape (32 hex digits, optionally followed by a part count).
    public static bool LooksLikeMd5ETag(string? etag)
    {
        string e = NormalizeETag(etag);
        int dash = e.IndexOf('-');
        // Only the part before the first dash is checked, so "…-12" multipart ETags also qualify.
        string hex = dash < 0 ? e : e[..dash];
        return hex.Length == 32 && hex.All(Uri.IsHexDigit);
    }

    // The MD5 S3 itself would put in the ETag for an upload of exactly these parts.
    public static string ExpectedS3ETag(IReadOnlyList<byte[]> partMd5s)
    {
        // A single-part upload's ETag is that part's MD5 alone, with no "-1" suffix.
        if (partMd5s.Count == 1) return ToHex(partMd5s[0]);
        // Each MD5 is 16 bytes; three parts hash 48 concatenated bytes and yield "hex-3".
        var concat = new byte[partMd5s.Count * 16];
        for (int i = 0; i < partMd5s.Count; i++) partMd5s[i].CopyTo(concat, i * 16);
        return $"{ToHex(MD5.HashData(concat))}-{partMd5s.Count}";
    }
}
