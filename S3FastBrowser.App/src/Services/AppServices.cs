using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using S3FastBrowser.Core.Config;
using S3FastBrowser.Core.Licensing;
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;
using S3FastBrowser.Core.Transfers;
using S3FastBrowser.Core.Util;

namespace S3FastBrowser.App.Services;

/// <summary>
/// The application's long-lived state: settings and connections (settings.json and
/// connections.json beside the other files of <see cref="AppPaths"/>), the local drive, the
/// transfer queue and the licence.
/// </summary>
public sealed class AppServices
{
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private TransferSettings _settings;

    /// <summary>Loads the saved settings and connections; a missing file gives the defaults.</summary>
    public AppServices()
    {
        _settings = Load<TransferSettings>(AppPaths.SettingsFile) ?? new TransferSettings();
        ProxyConfig.Apply(_settings);
        Connections = Load<List<ConnectionProfile>>(AppPaths.ConnectionsFile) ?? new List<ConnectionProfile>();
        Local = new LocalStorageProvider(() => Settings.ShowHiddenLocalFiles);
        Transfers = new TransferManager(() => Settings);
        License = new LicenseManager(new LicenseClient(new HttpClient(), LicenseClient.DefaultSiteUrl));
    }

    /// <summary>Replaced whole when the settings dialog is confirmed; the proxy follows at once.</summary>
    public TransferSettings Settings
    {
        get => _settings;
        set
        {
            _settings = value;
            ProxyConfig.Apply(value);
        }
    }

    public List<ConnectionProfile> Connections { get; }
    public LocalStorageProvider Local { get; }
    public TransferManager Transfers { get; }
    public LicenseManager License { get; }

    public void SaveSettings() => Save(AppPaths.SettingsFile, Settings);

    public void SaveConnections() => Save(AppPaths.ConnectionsFile, Connections);

    private static T? Load<T>(string file) where T : class =>
        File.Exists(file) ? JsonSerializer.Deserialize<T>(File.ReadAllText(file), Json) : null;

    private static void Save<T>(string file, T value)
    {
        // Written beside the target first, so a crash never leaves half a file.
        var temp = file + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(value, Json));
        File.Move(temp, file, overwrite: true);
    }
}
