/*
 * Maps file names to content types by extension and answers two preview questions about them.
 * FromName looks the extension up in one case-insensitive table and falls back to Default. IsImage
 * uses its own smaller set, while IsText decides from the table's type, adding .svg as a special
 * case.
 */
namespace S3FastBrowser.Core.Util;

/// <summary>Content types by file extension.</summary>
public static class MimeTypes
{
    /// <summary>
    /// Returned by FromName for any extension missing from the table, including names with no
    /// extension at all, such as "README", whose extension is the empty string.
    /// </summary>
    private const string Default = "application/octet-stream";

    /// <summary>
    /// Keys carry the leading dot because Path.GetExtension returns it, and OrdinalIgnoreCase lets
    /// "PHOTO.JPG" match ".jpg".
    /// </summary>
    private static readonly Dictionary<string, string> ByExtension = new(StringComparer.OrdinalIgnoreCase)
    {
        [".txt"] = "text/plain", [".log"] = "text/plain", [".md"] = "text/markdown",
        [".csv"] = "text/csv", [".tsv"] = "text/tab-separated-values",
        [".htm"] = "text/html", [".html"] = "text/html", [".css"] = "text/css",
        [".js"] = "text/javascript", [".mjs"] = "text/javascript", [".ts"] = "text/plain",
        [".json"] = "application/json", [".jsonl"] = "application/x-ndjson", [".ndjson"] = "application/x-ndjson",
        [".xml"] = "application/xml", [".yaml"] = "application/yaml", [".yml"] = "application/yaml",
        [".toml"] = "application/toml", [".ini"] = "text/plain", [".cfg"] = "text/plain", [".conf"] = "text/plain",
        [".sql"] = "application/sql", [".sh"] = "application/x-sh", [".ps1"] = "text/plain", [".bat"] = "text/plain",
        [".py"] = "text/x-python", [".cs"] = "text/plain", [".java"] = "text/plain", [".c"] = "text/plain",
        [".h"] = "text/plain", [".cpp"] = "text/plain", [".go"] = "text/plain", [".rs"] = "text/plain",
        [".properties"] = "text/plain", [".env"] = "text/plain", [".svg"] = "image/svg+xml",
        [".png"] = "image/png", [".jpg"] = "image/jpeg", [".jpeg"] = "image/jpeg", [".gif"] = "image/gif",
        [".bmp"] = "image/bmp", [".webp"] = "image/webp", [".ico"] = "image/x-icon",
        [".tif"] = "image/tiff", [".tiff"] = "image/tiff", [".heic"] = "image/heic",
        [".pdf"] = "application/pdf", [".zip"] = "application/zip", [".gz"] = "application/gzip",
        [".tar"] = "application/x-tar", [".7z"] = "application/x-7z-compressed",
        [".parquet"] = "application/vnd.apache.parquet", [".avro"] = "application/avro",
        [".mp3"] = "audio/mpeg", [".wav"] = "audio/wav", [".mp4"] = "video/mp4", [".mov"] = "video/quicktime",
        [".webm"] = "video/webm", [".woff"] = "font/woff", [".woff2"] = "font/woff2",
        [".doc"] = "application/msword",
        [".docx"] = "application/vnd.openxmlformats-officedocument.wordprocessingml.document",
        [".xls"] = "application/vnd.ms-excel",
        [".xlsx"] = "application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",
        [".pptx"] = "application/vnd.openxmlformats-officedocument.presentationml.presentation",
    };

    /// <summary>Images the preview can decode.</summary>
    private static readonly HashSet<string> Images = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".ico" };

    /// <summary>The content type for a file name; <see cref="Default"/> when the extension is unknown.</summary>
    public static string FromName(string? fileName) =>
        ByExtension.TryGetValue(Path.GetExtension(fileName ?? string.Empty), out var type) ? type : Default;

    /// <summary>
    /// Checks the image set, not the table, so .svg, .tif, .tiff and .heic give false even though
    /// the table gives them image/ types.
    /// </summary>
    public static bool IsImage(string? fileName) => Images.Contains(Path.GetExtension(fileName ?? string.Empty));

    /// <summary>Plain-text files the preview can show.</summary>
    public static bool IsText(string? fileName)
    {
        // Only the last extension counts: "logs.tar.gz" gives ".gz", which maps to
        // application/gzip and is not text.
        var ext = Path.GetExtension(fileName ?? string.Empty);
        // Checked before the lookup because .svg maps to image/svg+xml, which the prefix test
        // below would reject.
        if (ext.Equals(".svg", StringComparison.OrdinalIgnoreCase)) return true;
        if (!ByExtension.TryGetValue(ext, out var type)) return false;
        // For example, ".json" passes as application/json and ".pdf" fails as application/pdf.
        return type.StartsWith("text/", StringComparison.Ordinal) || type is "application/json" or
            "application/x-ndjson" or "application/xml" or "application/yaml" or "application/toml" or
            "application/sql" or "application/x-sh";
    }
}
