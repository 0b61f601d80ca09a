/*
 * A shareable URL paired with its expiry time and an optional note.
 */
namespace S3FastBrowser.Core.Providers;

public sealed record ShareLink(Uri Url, DateTimeOffset ExpiresOn, string? Note = null);
