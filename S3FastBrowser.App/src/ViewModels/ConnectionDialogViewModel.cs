/*
 * Backs a dialog that edits an S3 or Azure Blob connection profile. The constructor copies a
 * cloned profile, or a fresh one, into observable fields. Index properties pick the provider kind
 * and auth mode, and the Is* flags derived from them decide which inputs apply. BuildProfile
 * writes the fields back onto another clone of that copy, turning blanks into null. TestAsync runs
 * Validate, builds a profile and tests it against the provider, keeping any new Entra auth record
 * for later builds.
 */
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Models;
using S3FastBrowser.Core.Providers;
using S3FastBrowser.Core.Util;

namespace S3FastBrowser.App.ViewModels;

/// <summary>
/// Edits a copy of a <see cref="ConnectionProfile"/>.
/// </summary>
public sealed partial class ConnectionDialogViewModel : ObservableObject
{
    /// <summary>
    /// Clone taken at construction; this class never writes to it, so it stays the baseline for
    /// BuildProfile and for the auth record comparison.
    /// </summary>
    private readonly ConnectionProfile _original;

    /// <summary>
    /// Position 0 is S3 and position 1 is Azure, matching IsS3, IsAzure and the constructor's
    /// mapping.
    /// </summary>
    public string[] Kinds { get; } = [Loc.Get("conn_kind_s3"), "Azure Blob Storage"];
    /// <summary>
    /// Positions are cast straight to S3AuthMode, so this order must match that enum and the IsS3*
    /// flags.
    /// </summary>
    public string[] S3AuthModes { get; } = [Loc.Get("conn_s3_auth_keys"), Loc.Get("conn_s3_auth_profile"), Loc.Get("conn_s3_auth_env")];
    /// <summary>
    /// Positions are cast straight to AzureAuthMode and must match IsAzureConnectionString through
    /// IsAzureEntra.
    /// </summary>
    public string[] AzureAuthModes { get; } = ["Connection string", Loc.Get("conn_auth_key"), Loc.Get("conn_auth_sas"), Loc.Get("conn_auth_entra")];

    /// <summary>
    /// Stored verbatim as UploadStorageClass; the picker shows them after a default entry, so
    /// picker index equals array index plus one.
    /// </summary>
    private static readonly string[] S3Classes = ["STANDARD", "INTELLIGENT_TIERING", "STANDARD_IA", "ONEZONE_IA",
        "GLACIER_IR", "GLACIER", "DEEP_ARCHIVE"];

    private static readonly string[] AzureTiers = ["Hot", "Cool", "Cold", "Archive"];

    /// <summary>The cached Entra authentication record.</summary>
    private string? _authRecord;

    public ConnectionDialogViewModel(ConnectionProfile? existing)
    {
        // A null argument yields a new profile with a localized name and marks the dialog as new.
        _original = existing?.Clone() ?? new ConnectionProfile { Name = Loc.Get("conn_new") };
        IsNew = existing == null;

        Name = _original.Name;
        KindIndex = _original.Kind == ProviderKind.AzureBlob ? 1 : 0;
        S3AuthIndex = (int)_original.S3Auth;
        AwsProfile = _original.AwsProfile ?? "";
        Endpoint = _original.Endpoint ?? "";
        // The us-east-1 default applies only when no region is saved and access keys are the auth
        // mode.
        Region = _original.Region ?? (_original.S3Auth == S3AuthMode.AccessKeys ? "us-east-1" : "");
        AccessKey = _original.AccessKey ?? "";
        SecretKey = _original.SecretKey ?? "";
        SessionToken = _original.SessionToken ?? "";
        ForcePathStyle = _original.ForcePathStyle;
        Buckets = _original.Buckets ?? "";
        AzureAuthIndex = (int)_original.AzureAuth;
        AccountName = _original.AccountName ?? "";
        AccountKey = _original.AccountKey ?? "";
        ConnectionString = _original.ConnectionString ?? "";
        SasUrl = _original.SasUrl ?? "";
        TenantId = _original.TenantId ?? "";
        _authRecord = _original.AzureAuthRecord;
        // KindIndex must already be set, because ClassValues depends on it and OnKindIndexChanged
        // resets this index. FindIndex returns -1 for no match or null, so +1 selects the default
        // entry. For example, a saved "glacier" on S3 matches position 5 and gives 6.
        StorageClassIndex = System.Array.FindIndex(ClassValues,
            v => v.Equals(_original.UploadStorageClass?.Trim(), System.StringComparison.OrdinalIgnoreCase)) + 1;
        KmsKeyId = _original.UploadKmsKeyId ?? "";
        UploadMetadata = _original.UploadMetadata ?? "";

        // Profiles are listed once, so the hint does not refresh while the dialog is open.
        var profiles = S3StorageProvider.ListAwsProfiles();
        AwsProfilesHint = profiles.Count > 0
            ? Loc.F("conn_aws_profiles_found", string.Join(", ", profiles))
            : Loc.Get("conn_aws_profiles_none");
    }

    public bool IsNew { get; }

    public string WindowTitle => Loc.Get(IsNew ? "conn_new" : "conn_edit");

    public string AwsProfilesHint { get; }

    private string[] ClassValues => IsAzure ? AzureTiers : S3Classes;

    /// <summary>
    /// Entry 0 is the provider default, and the S3 or Azure list follows it.
    /// </summary>
    public string[] StorageClasses => [Loc.Get("conn_storage_default"), .. ClassValues];

    [ObservableProperty] private string _name;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsS3), nameof(IsAzure), nameof(IsS3Keys), nameof(IsS3Profile), nameof(IsS3Environment), nameof(StorageClasses))]
    private int _kindIndex;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsS3Keys), nameof(IsS3Profile), nameof(IsS3Environment))]
    private int _s3AuthIndex;

    [ObservableProperty] private string _awsProfile;
    [ObservableProperty] private string _endpoint;
    [ObservableProperty] private string _region;

    // S3 key+secret pair.
    [ObservableProperty] private string _accessKey;
    [ObservableProperty] private string _secretKey;
    [ObservableProperty] private string _sessionToken;
    [ObservableProperty] private bool _forcePathStyle;
    [ObservableProperty] private string _buckets;

    /// <summary>
    /// Unlike the S3 flags, these flags do not check the kind, so they can be true while S3 is
    /// selected.
    /// </summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAzureConnectionString), nameof(IsAzureAccountKey), nameof(IsAzureSas), nameof(IsAzureEntra), nameof(IsAzureAccountName))]
    private int _azureAuthIndex;

    [ObservableProperty] private string _accountName;
    [ObservableProperty] private string _accountKey;
    [ObservableProperty] private string _connectionString;
    [ObservableProperty] private string _sasUrl;
    [ObservableProperty] private string _tenantId;
    [ObservableProperty] private int _storageClassIndex;
    [ObservableProperty] private string _kmsKeyId;
    [ObservableProperty] private string _uploadMetadata;
    [ObservableProperty] private string _testResult = string.Empty;
    [ObservableProperty] private bool _testOk;
    [ObservableProperty] private bool _isTesting;

    public bool IsS3 => KindIndex == 0;
    public bool IsAzure => KindIndex == 1;
    public bool IsS3Keys => IsS3 && S3AuthIndex == 0;
    public bool IsS3Profile => IsS3 && S3AuthIndex == 1;
    public bool IsS3Environment => IsS3 && S3AuthIndex == 2;

    public bool IsAzureConnectionString => AzureAuthIndex == 0;
    public bool IsAzureAccountKey => AzureAuthIndex == 1;
    public bool IsAzureSas => AzureAuthIndex == 2;
    public bool IsAzureEntra => AzureAuthIndex == 3;
    /// <summary>
    /// The account name input is needed for both account key and Entra sign-in.
    /// </summary>
    public bool IsAzureAccountName => IsAzureAccountKey || IsAzureEntra;

    /// <summary>
    /// A kept index would point into the other kind's list. For example, S3 index 6 (GLACIER) has
    /// no entry among the four Azure tiers.
    /// </summary>
    partial void OnKindIndexChanged(int value) => StorageClassIndex = 0; // classes differ per kind

    /// <summary>The edited profile, ready to persist.</summary>
    public ConnectionProfile BuildProfile()
    {
        // Cloning again keeps fields the form does not show, and each call returns a separate
        // object.
        var profile = _original.Clone();
        profile.Name = string.IsNullOrWhiteSpace(Name) ? Loc.Get("conn_default_name") : Name.Trim();
        profile.Kind = IsAzure ? ProviderKind.AzureBlob : ProviderKind.S3;
        profile.S3Auth = (S3AuthMode)S3AuthIndex;
        profile.AwsProfile = Clean(AwsProfile);
        profile.Endpoint = Clean(Endpoint);
        profile.Region = Clean(Region);
        profile.AccessKey = Clean(AccessKey);
        profile.SecretKey = Clean(SecretKey);
        profile.SessionToken = Clean(SessionToken);
        profile.ForcePathStyle = ForcePathStyle;
        profile.Buckets = Clean(Buckets);
        profile.AzureAuth = (AzureAuthMode)AzureAuthIndex;
        profile.AccountName = Clean(AccountName);
        profile.AccountKey = Clean(AccountKey);
        profile.ConnectionString = Clean(ConnectionString);
        profile.SasUrl = Clean(SasUrl);
        profile.TenantId = Clean(TenantId);
        // Index 0 or an out-of-range index stores null, meaning the provider default. For example,
        // Azure index 2 stores "Cool".
        profile.UploadStorageClass = StorageClassIndex > 0 && StorageClassIndex <= ClassValues.Length
            ? ClassValues[StorageClassIndex - 1]
            : null;
        // The KMS key is stored only for S3 and dropped for Azure.
        profile.UploadKmsKeyId = IsS3 ? Clean(KmsKeyId) : null;
        profile.UploadMetadata = Clean(UploadMetadata);
        // The access record only counts for the account/tenant it was issued
        // for — testing other credentials must not pair it with the new ones.
        var sameAccount = profile.AccountName == _original.AccountName &&
                          profile.TenantId == _original.TenantId;
        // The record survives if the account and tenant are unchanged, or if a test produced a new
        // record. If the account name changes and nothing is tested, _authRecord still equals the
        // original record, so the record is dropped.
        profile.AzureAuthRecord = profile.AzureAuth == AzureAuthMode.EntraId &&
                                  (sameAccount || _authRecord != _original.AzureAuthRecord)
            ? _authRecord
            : null;
        return profile;
    }

    /// <summary>Returns an error message, or null when the form is savable.</summary>
    public string? Validate()
    {
        // Checks run in order, and only the first failing message is returned.
        if (string.IsNullOrWhiteSpace(Name))
            return Loc.Get("conn_err_name");
        if (IsS3)
        {
            // The endpoint is optional and is checked only when it is given.
            if (!string.IsNullOrWhiteSpace(Endpoint) && !System.Uri.TryCreate(Endpoint.Trim(), System.UriKind.Absolute, out _))
                return Loc.Get("conn_err_endpoint");
            // A secret is required only when an access key is given; leaving both blank passes.
            if (IsS3Keys && !string.IsNullOrWhiteSpace(AccessKey) && string.IsNullOrWhiteSpace(SecretKey))
                return Loc.Get("conn_err_secret");
        }
        else
        {
            // Modes whose guard does not match fall through to the metadata check.
            switch ((AzureAuthMode)AzureAuthIndex)
            {
                case AzureAuthMode.ConnectionString when string.IsNullOrWhiteSpace(ConnectionString):
                    return Loc.Get("conn_err_connection_string");
                case AzureAuthMode.AccountKey when string.IsNullOrWhiteSpace(AccountName) || string.IsNullOrWhiteSpace(AccountKey):
                    return Loc.Get("conn_err_account");
                case AzureAuthMode.SasUrl when !System.Uri.TryCreate(SasUrl.Trim(), System.UriKind.Absolute, out _):
                    return Loc.Get("conn_err_sas");
                case AzureAuthMode.EntraId when string.IsNullOrWhiteSpace(AccountName):
                    return Loc.Get("conn_err_account_name");
            }
        }

        // Metadata keys are checked for both kinds, with rules chosen by IsAzure.
        var badMeta = S3FastBrowser.Core.Util.UploadMetadata.FindInvalidKey(UploadMetadata, IsAzure);
        if (badMeta != null)
            return Loc.F("conn_err_metadata", badMeta);
        return null;
    }

    /// <summary>Tries the connection; sign-in based modes get a longer timeout.</summary>
    [RelayCommand]
    private async Task TestAsync()
    {
        // An invalid form is reported as the test result without creating a provider.
        var error = Validate();
        if (error != null)
        {
            TestOk = false;
            TestResult = error;
            return;
        }
        IsTesting = true;
        // Sign-in and profile or environment credential modes may wait on outside steps, so they
        // get 5 minutes instead of 30 seconds.
        var interactive = IsAzureEntra || IsS3Profile || IsS3Environment;
        TestResult = Loc.Get(interactive ? "conn_testing_login" : "conn_testing");
        try
        {
            var profile = BuildProfile();
            // The provider and the timeout source are disposed when the try block ends, whether it
            // succeeds or fails.
            using var provider = ProviderFactory.Create(profile);
            using var cts = new System.Threading.CancellationTokenSource(interactive
                ? System.TimeSpan.FromMinutes(5)
                : System.TimeSpan.FromSeconds(30));
            // The test runs off the calling thread, and the token bounds it. A timeout surfaces as
            // an exception in the catch block.
            await Task.Run(() => provider.TestAsync(cts.Token), cts.Token);
            // A record found on the tested profile is cached, so later BuildProfile calls keep it
            // even for a changed account.
            if (profile.AzureAuthRecord != null)
                _authRecord = profile.AzureAuthRecord;
            TestOk = true;
            TestResult = Loc.Get("conn_test_ok");
        }
        catch (System.Exception ex)
        {
            TestOk = false;
            // GetBaseException reports the innermost cause instead of a wrapper's message.
            TestResult = Loc.F("conn_test_failed", ex.GetBaseException().Message);
        }
        finally
        {
            // The busy flag clears on every path after it was set, including failures.
            IsTesting = false;
        }
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, and other input is trimmed.
    /// </summary>
    private static string? Clean(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
