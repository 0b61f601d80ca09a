/*
 * Holds an editable copy of a TransferSettings snapshot for the settings dialog: the constructor
 * copies each saved value into an observable field, the dialog binds to those fields, and Build
 * turns them back into a new settings object with numbers clamped to fixed ranges. Validate is the
 * separate check for a manual proxy URL. The Copilot section has its own state: the stored API key
 * is kept apart from the typed one, a provider switch resets model, base URL and key, and the test
 * command runs a connection check with the unsaved dialog values. It can be cancelled through
 * CancelCopilotTest while it runs.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using S3FastBrowser.Core.Copilot;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Models;

namespace S3FastBrowser.App.ViewModels;

/// <summary>
/// Backing model for the settings dialog. Display lists hold already translated values from
/// <c>Loc.Get</c>; the edited values are applied to a copy of the current settings in <see cref="Build"/>.
/// </summary>
public sealed partial class SettingsDialogViewModel : ObservableObject
{
    /// <summary>
    /// Saved snapshot, assigned only in the constructor; Build clones it and the provider switch
    /// reads it to restore saved Copilot values.
    /// </summary>
    private TransferSettings _current;

    /// <summary>
    /// The numeric fields are decimals; Build clamps and casts them to int, which drops any
    /// fraction, so 7.9 becomes 7.
    /// </summary>
    [ObservableProperty] private decimal _partSizeMB;
    [ObservableProperty] private decimal _parallelParts;
    [ObservableProperty] private decimal _parallelFiles;
    [ObservableProperty] private decimal _maxBufferMemoryMB;
    [ObservableProperty] private decimal _maxRetries;
    [ObservableProperty] private decimal _bandwidthLimitMBps;
    [ObservableProperty] private bool _verifyIntegrity;
    [ObservableProperty] private bool _showHiddenLocalFiles;
    /// <summary>
    /// Index into Themes: 0 System, 1 Light, 2 Dark, the same mapping Build uses in reverse.
    /// </summary>
    [ObservableProperty] private int _themeIndex;
    /// <summary>
    /// 0 means automatic; any n above 0 means Loc.Languages[n - 1].
    /// </summary>
    [ObservableProperty] private int _languageIndex;
    /// <summary>
    /// Cast directly to ProxyMode in Build, so the list position is the enum value.
    /// </summary>
    [ObservableProperty][NotifyPropertyChangedFor(nameof(IsManualProxy))] private int _proxyModeIndex;
    [ObservableProperty] private string _proxyUrl;
    [ObservableProperty] private string _proxyBypass;
    [ObservableProperty] private string _proxyUser;
    [ObservableProperty] private string _proxyPassword;
    [ObservableProperty] private bool _checkForUpdates;
    [ObservableProperty] private string _error;

    // The stored API key is never shown in the dialog; only a freshly typed value in
    // `CopilotApiKey` replaces it.

    /// <summary>Cancels a running key test, e.g. when the dialog closes.</summary>
    private CancellationTokenSource _copilotTestCts;

    /// <summary>The stored API key, behind the key status line.</summary>
    private string _storedCopilotKey;

    [ObservableProperty] private int _copilotProviderIndex;
    [ObservableProperty] private string _copilotModel;
    [ObservableProperty] private string _copilotBaseUrl;
    [ObservableProperty][NotifyPropertyChangedFor(nameof(CopilotKeyStatus))] private string _copilotApiKey; // empty = keep
    [ObservableProperty] private bool _copilotSendSampleRows;
    /// <summary>
    /// Disables TestCopilotCommand while a test runs, so a second click cannot start an overlapping
    /// test.
    /// </summary>
    [ObservableProperty][NotifyCanExecuteChangedFor(nameof(TestCopilotCommand))] private bool _isTestingCopilot;
    [ObservableProperty] private string _copilotTestResult;
    [ObservableProperty] private bool _copilotTestFailed;

    public SettingsDialogViewModel(TransferSettings current, LicenseViewModel license)
    {
        _current = current;
        License = license;

        Themes = [Loc.Get("theme_system"), Loc.Get("theme_light"), Loc.Get("theme_dark")];

        var languages = new System.Collections.Generic.List<string> { Loc.Get("language_auto") };
        languages.AddRange(Loc.Languages.Select(l => l.Label));
        Languages = [.. languages];

        PartSizeMB = _current.PartSizeMB;
        ParallelParts = _current.ParallelParts;
        ParallelFiles = _current.ParallelFiles;
        MaxBufferMemoryMB = _current.MaxBufferMemoryMB;
        MaxRetries = _current.MaxRetries;
        BandwidthLimitMBps = (decimal)_current.BandwidthLimitMBps;
        VerifyIntegrity = _current.VerifyIntegrity;
        ShowHiddenLocalFiles = _current.ShowHiddenLocalFiles;
        // Any theme string other than Light or Dark, null included, selects System.
        ThemeIndex = _current.Theme switch { "Light" => 1, "Dark" => 2, _ => 0 };
        // FindIndex gives -1 when no language code matches, so the +1 lands on 0, the automatic
        // entry; a match at position 0 gives 1.
        LanguageIndex = Loc.Languages.ToList().FindIndex(l => l.Code == _current.Language) + 1;

        ProxyModes = [Loc.Get("proxy_system"), Loc.Get("proxy_none"), Loc.Get("proxy_manual")];
        ProxyModeIndex = (int)_current.ProxyMode;
        ProxyUrl = _current.ProxyUrl ?? string.Empty;
        ProxyBypass = _current.ProxyBypass ?? string.Empty;
        ProxyUser = _current.ProxyUser ?? string.Empty;
        ProxyPassword = _current.ProxyPassword ?? string.Empty;
        CheckForUpdates = _current.CheckForUpdates;
        Error = string.Empty;

        _storedCopilotKey = _current.Copilot.ApiKey;
        // Names are listed in enum order, so a list index equals the provider's int value.
        CopilotProviders = [.. Enum.GetValues<CopilotProvider>().Select(CopilotSettings.ProviderName)];
        // Sets the backing field rather than the property, so OnCopilotProviderIndexChanged does
        // not fire and reset the fields during construction.
        _copilotProviderIndex = (int)_current.Copilot.Provider;
        CopilotModel = _current.Copilot.EffectiveModel;
        CopilotBaseUrl = _current.Copilot.EffectiveBaseUrl;
        // Starts empty so the stored key is kept unless the user types a new one.
        CopilotApiKey = string.Empty;
        CopilotSendSampleRows = _current.Copilot.SendSampleRows;
        CopilotTestResult = string.Empty;
    }

    public LicenseViewModel License { get; }
    public string[] Themes { get; }
    public string[] Languages { get; }
    public string[] ProxyModes { get; }
    public bool IsManualProxy => ProxyModeIndex == (int)ProxyMode.Manual;

    public string[] CopilotProviders { get; }
    /// <summary>
    /// Clamps a stray index, for example -1 when nothing is selected, into the provider list's
    /// range before the cast.
    /// </summary>
    private CopilotProvider SelectedCopilotProvider =>
        (CopilotProvider)Math.Clamp(CopilotProviderIndex, 0, CopilotProviders.Length - 1);

    /// <summary>Whether a stored API key exists (not the value being typed).</summary>
    public bool HasStoredCopilotKey => !string.IsNullOrEmpty(_storedCopilotKey);

    /// <summary>Status line for the Copilot key field: untyped → stored / none; typed → "will be saved".</summary>
    public string CopilotKeyStatus =>
        string.IsNullOrWhiteSpace(CopilotApiKey)
            ? Loc.Get(HasStoredCopilotKey ? "copilot_key_stored" : "copilot_key_none")
            : Loc.Get("copilot_key_new");

    /// <summary>Replaces or clears the stored key and refreshes the key status line.</summary>
    private void SetStoredCopilotKey(string key)
    {
        _storedCopilotKey = key;
        // Both properties are computed from the stored key, so the bindings need explicit change
        // notices.
        OnPropertyChanged(nameof(HasStoredCopilotKey));
        OnPropertyChanged(nameof(CopilotKeyStatus));
    }

    /// <summary>Switching provider restores the saved values for the saved provider, otherwise the defaults.</summary>
    partial void OnCopilotProviderIndexChanged(int value)
    {
        var provider = SelectedCopilotProvider;
        // Only the saved provider has saved values; switching away and back restores them.
        var isSaved = provider == _current.Copilot.Provider;
        CopilotModel = isSaved ? _current.Copilot.EffectiveModel : CopilotSettings.DefaultModel(provider);
        CopilotBaseUrl = isSaved ? _current.Copilot.EffectiveBaseUrl : CopilotSettings.DefaultBaseUrl(provider);
        CopilotApiKey = string.Empty;
        // For any other provider the stored key becomes null, so BuildCopilot saves no key for it
        // unless one is typed.
        SetStoredCopilotKey(isSaved ? _current.Copilot.ApiKey : null);
        CopilotTestResult = string.Empty;
    }

    [RelayCommand]
    private void RemoveCopilotKey()
    {
        // Only clears the dialog state; the removal takes effect when Build runs and the result is
        // saved.
        CopilotApiKey = string.Empty;
        SetStoredCopilotKey(null);
    }

    private CopilotSettings BuildCopilot()
    {
        var provider = SelectedCopilotProvider;
        // A value equal to the provider's default is saved as null, so the default applies and
        // follows the provider instead of being fixed in settings.
        var model = Clean(CopilotModel);
        var baseUrl = Clean(CopilotBaseUrl);
        return new CopilotSettings
        {
            Provider = provider,
            Model = model == CopilotSettings.DefaultModel(provider) ? null : model,
            BaseUrl = baseUrl == CopilotSettings.DefaultBaseUrl(provider) ? null : baseUrl,
            // Typed → replaces; untouched → the stored key.
            ApiKey = string.IsNullOrWhiteSpace(CopilotApiKey) ? _storedCopilotKey : CopilotApiKey.Trim(),
            SendSampleRows = CopilotSendSampleRows,
            AcceptedDisclosure = _current.Copilot.AcceptedDisclosure
        };
    }

    private bool CanTestCopilot => !IsTestingCopilot;

    /// <summary>
    /// Connectivity check; the client is created and the test request sent on the thread pool to
    /// keep the dialog responsive.
    /// </summary>
    [RelayCommand(CanExecute = nameof(CanTestCopilot))]
    private async Task TestCopilotAsync()
    {
        // The source is kept in a field so CancelCopilotTest can reach it; the using disposes it
        // only after the finally block has cleared the field.
        using var cts = new CancellationTokenSource();
        _copilotTestCts = cts;
        IsTestingCopilot = true;
        CopilotTestFailed = false;
        CopilotTestResult = Loc.Get("copilot_testing");
        try
        {
            // Uses the unsaved dialog values, including a freshly typed key, so the test matches
            // what would be saved.
            var settings = Build();
            await Task.Run(async () =>
            {
                // The client is disposed as soon as the test request finishes or fails.
                using var client = CopilotClients.Create(settings);
                await SqlCopilot.TestAsync(client, cts.Token).ConfigureAwait(false);
            }, cts.Token);
            // The outer await has no ConfigureAwait, so with a UI synchronization context it
            // resumes there and these property changes are raised on that thread.
            CopilotTestResult = Loc.Get("copilot_test_ok");
        }
        catch (OperationCanceledException)
        {
            // Cancelled through CancelCopilotTest.
            CopilotTestResult = string.Empty;
        }
        catch (CopilotException ex)
        {
            CopilotTestFailed = true;
            CopilotTestResult = ex.Message;
        }
        catch (Exception ex)
        {
            CopilotTestFailed = true;
            // GetBaseException goes down to the innermost exception, whose message is usually the
            // more specific one.
            CopilotTestResult = Loc.F("common_error", ex.GetBaseException().Message);
        }
        finally
        {
            _copilotTestCts = null;
            // Runs on every path and re-enables the test command.
            IsTestingCopilot = false;
        }
    }

    /// <summary>Cancels a running key test, e.g. when the dialog closes.</summary>
    public void CancelCopilotTest() => _copilotTestCts?.Cancel();

    /// <summary>
    /// Validates the proxy settings before they are committed. Returns a user-facing message, or
    /// null when the proxy configuration is usable.
    /// </summary>
    public string Validate()
    {
        // System and None modes have no URL to check.
        if (!IsManualProxy) return null;
        var raw = ProxyUrl.Trim();
        if (!raw.Contains("://", StringComparison.Ordinal)) raw = "http://" + raw;
        // The length check rejects input that is empty after the prefix is added; other schemes
        // such as socks5 and URLs without a host are also rejected.
        if (!(raw.Length > "http://".Length
            && Uri.TryCreate(raw, UriKind.Absolute, out var proxy)
            && proxy.Scheme is "http" or "https"
            && !string.IsNullOrEmpty(proxy.Host)))
            return Loc.Get("proxy_err_url");
        return null;
    }

    /// <summary>Applies the dialog state onto a copy of the current <see cref="TransferSettings"/>.</summary>
    public TransferSettings Build()
    {
        // Works on a clone, so _current stays unchanged and Build can run repeatedly, as the
        // Copilot test does.
        var current = _current.Clone();
        // Ranges: part size 5 to 4000, parallel parts and files 1 to 64, buffer 64 to 16384 MB,
        // retries 0 to 20, bandwidth 0 to 100000.
        current.PartSizeMB = (int)Math.Clamp(PartSizeMB, 5, 4000);
        current.ParallelParts = (int)Math.Clamp(ParallelParts, 1, 64);
        current.ParallelFiles = (int)Math.Clamp(ParallelFiles, 1, 64);
        current.MaxBufferMemoryMB = (int)Math.Clamp(MaxBufferMemoryMB, 64, 16 * 1024);
        current.MaxRetries = (int)Math.Clamp(MaxRetries, 0, 20);
        current.BandwidthLimitMBps = (double)Math.Clamp(BandwidthLimitMBps, 0, 100_000);
        current.VerifyIntegrity = VerifyIntegrity;
        current.ShowHiddenLocalFiles = ShowHiddenLocalFiles;
        current.Theme = ThemeIndex switch { 1 => "Light", 2 => "Dark", _ => "System" };
        // Index 0 or below gives Loc.Auto, otherwise the language code at position index - 1.
        current.Language = LanguageIndex <= 0 ? Loc.Auto : Loc.Languages[LanguageIndex - 1].Code;
        current.ProxyMode = (ProxyMode)ProxyModeIndex;
        current.ProxyUrl = Clean(ProxyUrl);
        current.ProxyBypass = Clean(ProxyBypass);
        current.ProxyUser = Clean(ProxyUser);
        // The password is not trimmed, so leading or trailing spaces are kept; only an empty value
        // becomes null.
        current.ProxyPassword = string.IsNullOrEmpty(ProxyPassword) ? null : ProxyPassword;
        current.CheckForUpdates = CheckForUpdates;
        current.Copilot = BuildCopilot();
        return current;
    }

    /// <summary>
    /// Blank or whitespace-only input becomes null, anything else is trimmed.
    /// </summary>
    private static string Clean(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
}
