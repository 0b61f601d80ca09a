namespace S3FastBrowser.Core.Util;

public static class ShareLinks
{
    // Russian and other non-ASCII names must survive both the 7-bit URL/header rules and
    // browser latin-1 header decoding.
    public static string AttachmentDisposition(string fileName)
    {
        var ascii = new System.Text.StringBuilder(fileName.Length);
        // Quotes, backslashes, control and non-ASCII characters become '_' here; filename* carries
        // the exact name.
        foreach (char c in fileName) ascii.Append(c is >= ' ' and < '\u007f' && c is not ('"' or '\\') ? c : '_');
        return $"attachment; filename=\"{ascii}\"; filename*=UTF-8''{Uri.EscapeDataString(fileName)}";
    }
}
