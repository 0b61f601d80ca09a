using System.Text.Json.Serialization;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Util;

namespace S3FastBrowser.Core.Models;

/// <summary>
/// The application settings: transfer tuning, appearance, proxy, updates and the SQL copilot.
/// Persisted as JSON, so every field is a public get/set property.
/// </summary>
public sealed class TransferSettings
{
    /// <summary>Preferred part size for multipart transfers, 5 - 4000 MB.</summary>
    public int PartSizeMB { get; set; } = 16;

    [JsonIgnore]
    public long PartSizeBytes => PartSizeMB * PartSizing.MB;

    /// <summary>Parts of one file transferred at once, 1 - 64.</summary>
    public int ParallelParts { get; set; } = 8;
    /// <summary>Files transferred at once, 1 - 64.</summary>
    public int ParallelFiles { get; set; } = 4;
    /// <summary>Memory for part buffers across all transfers, 64 - 16384 MB.</summary>
    public int MaxBufferMemoryMB { get; set; } = 1024;
    /// <summary>Retries per request, 0 - 20.</summary>
    public int MaxRetries { get; set; } = 5;
    /// <summary>Bandwidth limit in MB/s; 0 means unlimited.</summary>
    public double BandwidthLimitMBps { get; set; }
    public bool VerifyIntegrity { get; set; } = true;
    public bool ShowHiddenLocalFiles { get; set; }
    /// <summary>"System", "Light" or "Dark".</summary>
    public string Theme { get; set; } = "System";
    /// <summary>"auto" or a language code of Loc.Languages.</summary>
    public string Language { get; set; } = Loc.Auto;

    public ProxyMode ProxyMode { get; set; } = ProxyMode.System;
    public string? ProxyUrl { get; set; }
    public string? ProxyBypass { get; set; }
    public string? ProxyUser { get; set; }
    public string? ProxyPassword { get; set; }

    public bool CheckForUpdates { get; set; } = true;
    /// <summary>Overrides the build's update feed; null uses the build's.</summary>
    public string? UpdateFeedUrl { get; set; }
    /// <summary>A version the user chose to skip.</summary>
    public string? SkippedVersion { get; set; }

    public CopilotSettings Copilot { get; set; } = new();

    public TransferSettings Clone()
    {
        var copy = (TransferSettings)MemberwiseClone();
        copy.Copilot = Copilot.Clone();
        return copy;
    }
}
