using CommunityToolkit.Mvvm.ComponentModel;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;

namespace S3FastBrowser.App.ViewModels;

/// <summary>A representation of a drive in the drive panel: a local drive or a cloud connection.</summary>
public sealed partial class DriveViewModel : ObservableObject
{
    private readonly Func<ConnectionProfile, IStorageProvider>? _factory;
    private IStorageProvider? _provider;

    [ObservableProperty] private string _name;

    /// <summary>
    /// Either provider or factory is set: local drives pass a ready provider, connections a factory
    /// that opens on first use.
    /// </summary>
    private DriveViewModel(string name, ProviderKind kind, ConnectionProfile? profile, IStorageProvider? provider, Func<ConnectionProfile, IStorageProvider>? factory)
    {
        _name = name;
        Kind = kind;
        Profile = profile;
        _provider = provider;
        _factory = factory;
    }

    public static DriveViewModel ForLocal(IStorageProvider local) =>
        new(Loc.Get("drive_local"), ProviderKind.Local, null, local, null);

    public static DriveViewModel ForConnection(ConnectionProfile profile) =>
        new(profile.Name, profile.Kind, profile, null, ProviderFactory.Create);

    public ProviderKind Kind { get; }
    public ConnectionProfile? Profile { get; private set; }
    public bool IsLocal => Kind == ProviderKind.Local;
    /// <summary>
    /// The local drive has no profile, so it takes a fixed id.
    /// </summary>
    public string Id => Profile?.Id.ToString() ?? "local";
    /// <summary>
    /// Only S3 and Azure count as cloud; every other kind, including Local, gets the computer icon.
    /// </summary>
    public string IconKey => Kind is ProviderKind.S3 or ProviderKind.AzureBlob ? "Cloud" : "Computer";
    public string BrushKey => Kind switch { ProviderKind.S3 => "S3", ProviderKind.AzureBlob => "Azure", _ => "Computer" };

    /// <summary>Icon for the containers (buckets/folders/containers) within this drive.</summary>
    public string ContainerIconKey => Kind == ProviderKind.Local ? "Drive" : "Bucket";
    public string ContainerBrushKey => Kind switch { ProviderKind.S3 => "Bucket", ProviderKind.AzureBlob => "Container", _ => "Drive" };

    public string KindLabel => Kind switch
    {
        ProviderKind.S3 => Loc.Get("kind_s3"),
        ProviderKind.AzureBlob => "Azure Blob Storage",
        _ => Loc.Get("kind_local")
    };

    public string ContainerLabel => Kind switch
    {
        ProviderKind.S3 => "Bucket",
        ProviderKind.AzureBlob => "Container",
        _ => Loc.Get("container_drive")
    };

    /// <summary>
    /// Created on first access from the factory with the current profile; a local drive always has
    /// a provider, so the factory is only reached for connections.
    /// </summary>
    public IStorageProvider Provider => _provider ??= _factory!(Profile!);

    /// <summary>
    /// Replaces the profile and drops the open provider so the next access to Provider builds a new
    /// one from the factory.
    /// </summary>
    public void Update(ConnectionProfile profile)
    {
        Profile = profile;
        Name = profile.Name;
        // Disposed before clearing so the old connection is not left open; a drive never opened
        // has nothing to dispose.
        _provider?.Dispose();
        _provider = null;
    }
}
