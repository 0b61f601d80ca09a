/*
 * Backs the license screen by copying LicenseManager.Current and the manager's refresh state into
 * bindable properties, and by running activation, renewal and trial start through the manager.
 * Each action marks the view model busy, awaits the manager, writes a success or error text, and
 * finishes with Update so every displayed field matches the manager's state afterwards. Manager
 * changes and language changes both post Update to the UI thread, and Dispose removes those two
 * subscriptions. Activated fires only from Succeeded, and only when the current check is valid at
 * that moment.
 */
using System;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using S3FastBrowser.App.Services;
using S3FastBrowser.Core.Licensing;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Util;

namespace S3FastBrowser.App.ViewModels;

/// <summary>
/// Enter a license key, then watch this copy's entitlement update on the
/// same screen. Subscribing and recovering a lost key both leave for the
/// website.
/// </summary>
public sealed partial class LicenseViewModel : ObservableObject, System.IDisposable
{
    private readonly LicenseManager _manager;

    /// <summary>
    /// Any change to IsBusy re-evaluates all three guarded commands, so none of them can start
    /// while another action is still awaiting the manager.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    [NotifyCanExecuteChangedFor(nameof(RenewNowCommand), nameof(StartTrialCommand))]
    private bool _isBusy;

    /// <summary>
    /// Each edit to the key re-evaluates Activate, so the button is enabled only once the text
    /// holds a non-whitespace character.
    /// </summary>
    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(ActivateCommand))]
    private string _keyText = string.Empty;

    [ObservableProperty] private string _statusText = string.Empty;
    [ObservableProperty] private bool _isActive;
    [ObservableProperty] private bool _isTest;
    [ObservableProperty] private bool _hasDetails;
    [ObservableProperty] private string _holder = string.Empty;
    [ObservableProperty] private string _email = string.Empty;
    [ObservableProperty] private string _validUntil = string.Empty;
    [ObservableProperty] private string? _lastRefreshText;
    [ObservableProperty] private string? _message;
    [ObservableProperty] private bool _messageIsError;
    [ObservableProperty] private bool _isTrial;
    [ObservableProperty] private bool _trialEnded;
    [ObservableProperty] private bool _showStartTrial;
    [ObservableProperty] private bool _showPlans;
    [ObservableProperty] private string? _trialError;

    /// <summary>True while a non-trial entitlement is shown.</summary>
    [ObservableProperty] private bool _showRenew;

    /// <summary>False while a trial runs, so the e-mail line is hidden.</summary>
    [ObservableProperty] private bool _showEmail = true;

    /// <summary>The suite label for a suite entitlement; null otherwise.</summary>
    [ObservableProperty] private string? _productName;

    public LicenseViewModel(LicenseManager manager)
    {
        _manager = manager;
        // The same handler serves both events; Dispose must detach from both, because the manager
        // and the static Loc event each hold a reference to this instance.
        _manager.Changed += OnManagerChanged;
        Loc.LanguageChanged += OnManagerChanged;
        // Fills every displayed property once, before any Changed or LanguageChanged event
        // arrives.
        Update();
    }

    /// <summary>Raised after an action leaves this copy with a valid license.</summary>
    public event System.Action? Activated;

    private bool CanActivate() => !IsBusy && !string.IsNullOrWhiteSpace(KeyText);

    [RelayCommand(CanExecute = nameof(CanActivate))]
    private async Task ActivateAsync()
    {
        await RunAsync(async () =>
        {
            // The result carries the local check of the key and, when the manager contacted the
            // server, a refresh outcome as well.
            ActivationResult result = await _manager.ActivateAsync(KeyText);
            RefreshOutcome? refresh = result.Refresh;
            if (result.Check.IsValid)
            {
                KeyText = string.Empty;
                // Payload is taken as non-null because the check is valid; a Renewed refresh
                // reports the new expiry instead of plain activation.
                Succeeded(refresh is RefreshOutcome.Renewed
                    ? Loc.F("license_renewed", Date(result.Check.Payload!.ExpiresAt))
                    : Loc.Get("license_activated"));
            }
            else
            {
                // A refresh outcome, when there is one, explains the failure instead of the local
                // check; for example, a well-formed key that the server reports as Inactive shows
                // the inactive text rather than the check status.
                Failed(refresh is { } outcome ? RefreshText(outcome) : CheckText(result.Check));
            }
        });
    }

    private bool CanRenewNow() => !IsBusy && _manager.Current.CanRefresh;

    [RelayCommand(CanExecute = nameof(CanRenewNow))]
    private async Task RenewNowAsync()
    {
        await RunAsync(async () =>
        {
            // Only Renewed counts as success; every other outcome, including a network failure, is
            // shown as an error through RefreshText.
            RefreshOutcome outcome = await _manager.RefreshAsync();
            if (outcome is RefreshOutcome.Renewed)
                Succeeded(Loc.F("license_renewed", Date(_manager.Current.Payload!.ExpiresAt)));
            else
                Failed(RefreshText(outcome));
        });
    }

    private bool CanStartTrial() => !IsBusy;

    [RelayCommand(CanExecute = nameof(CanStartTrial))]
    private async Task StartTrialAsync()
    {
        // Trial start does not use RunAsync, so it shows no "checking" message and puts its errors
        // in TrialError instead of Message; it still clears IsBusy and calls Update in finally.
        IsBusy = true;
        TrialError = null;
        try
        {
            TrialStartResult result = await _manager.StartTrialAsync();
            switch (result.Status)
            {
                case TrialStartStatus.Active:
                    Succeeded(Loc.Get("trial_notice_title"));
                    break;
                // No message for an ended trial; the Update in finally shows the resulting
                // license state.
                case TrialStartStatus.Ended:
                    break;
                default:
                    // Maps the failure to a localized key, for example RateLimited to the
                    // rate-limited text; any outcome not listed gets the generic failure text.
                    TrialError = Loc.Get(result.Outcome switch
                    {
                        TrialOutcome.RateLimited => "trial_start_rate_limited",
                        TrialOutcome.Unavailable => "trial_start_unavailable",
                        _ => "trial_start_failed",
                    });
                    break;
            }
        }
        catch (System.Exception e)
        {
            TrialError = Loc.F("common_error", e.Message);
        }
        finally
        {
            IsBusy = false;
            Update();
        }
    }

    [RelayCommand]
    private void SeePlans() => Browser.Open(_manager.Client.PricingPageUrl);

    [RelayCommand]
    private void Subscribe() => ShellHelper.Open(_manager.Client.ProductPageUrl(Loc.Language));

    [RelayCommand]
    private void Recover() => ShellHelper.Open(_manager.Client.RecoverPageUrl(Loc.Language));

    public void Dispose()
    {
        _manager.Changed -= OnManagerChanged;
        Loc.LanguageChanged -= OnManagerChanged;
    }

    /// <summary>
    /// Shared wrapper for Activate and RenewNow. It replaces any earlier message with a neutral
    /// "checking" text and turns an exception into an error Message. Update runs only after the
    /// action, so the message written by the action stays visible while the license fields refresh.
    /// </summary>
    private async Task RunAsync(System.Func<Task> action)
    {
        IsBusy = true;
        Message = Loc.Get("license_checking");
        MessageIsError = false;
        try
        {
            await action();
        }
        catch (System.Exception e)
        {
            Failed(Loc.F("common_error", e.Message));
        }
        finally
        {
            IsBusy = false;
            Update();
        }
    }

    /// <summary>
    /// Activated is raised only when the manager's current check is valid, so a success text alone
    /// is not enough to raise it.
    /// </summary>
    private void Succeeded(string message)
    {
        Message = message;
        MessageIsError = false;
        if (_manager.Current.IsValid)
            Activated?.Invoke();
    }

    private void Failed(string message)
    {
        Message = message;
        MessageIsError = true;
    }

    /// <summary>
    /// Posting moves the Update onto the UI thread, whichever thread raised the event, so bound
    /// properties change only there.
    /// </summary>
    private void OnManagerChanged() => Dispatcher.UIThread.Post(Update);

    /// <summary>
    /// Recomputes every displayed property from the manager rather than from the last action's
    /// result, so it can run after any action or event.
    /// </summary>
    private void Update()
    {
        LicenseCheck check = _manager.Current;
        LicensePayload? payload = check.Payload;
        IsActive = check.IsValid;
        // The first two arms override CheckText. An expired non-trial key shows a "renewing" text
        // while a refresh is running. A key that checks valid but whose last refresh returned
        // Inactive shows a warning instead of the plain valid text.
        StatusText = check.Status switch
        {
            // A key whose server state lapsed since it was last refreshed looks
            // valid until the next refresh runs — don't restate it as "Active".
            LicenseStatus.Expired when _manager.IsRefreshing && !check.IsTrial
                => Loc.F("license_status_expired_renewing", Date(payload!.ExpiresAt)),
            LicenseStatus.Valid when !check.IsTrial
                && _manager.LastRefresh is RefreshOutcome.Inactive
                => Loc.F("license_status_inactive_warning", Date(payload!.ExpiresAt)),
            _ => CheckText(check),
        };
        HasDetails = payload is not null;
        IsTest = payload is { Live: false };
        IsTrial = payload?.IsTrial == true;
        TrialEnded = check.IsEndedTrial;
        // Starting a trial is offered only when no key is stored; the plans link stays visible
        // during a trial too.
        ShowStartTrial = !_manager.HasKey;
        ShowPlans = !_manager.HasKey || check.IsTrial;
        // A trial shows a fixed localized holder label instead of the payload's holder.
        Holder = IsTrial ? Loc.Get("trial_holder") : payload?.Holder ?? string.Empty;
        Email = payload?.Email ?? string.Empty;
        ShowEmail = !IsTrial;
        ProductName = payload?.IsSuite == true ? Loc.Get("license_product_suite") : null;
        ValidUntil = payload is null ? string.Empty : Date(payload.ExpiresAt);
        ShowRenew = HasDetails && !IsTrial;
        // The last-refresh line appears only when both the attempt time and its outcome are known;
        // otherwise it is null.
        LastRefreshText = _manager.LastRefreshAttempt is { } attempt && _manager.LastRefresh is { } result
            ? Loc.F("license_last_refresh", Date(attempt), ResultText(result))
            : null;
        // CanRenewNow depends on Current.CanRefresh, which no observable property tracks, so both
        // commands are re-evaluated explicitly here.
        ActivateCommand.NotifyCanExecuteChanged();
        RenewNowCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Turns a check into one localized sentence. The WrongProduct, Expired and Valid arms
    /// dereference Payload, so they rely on those statuses carrying one. An ended or active trial
    /// gets its own wording before the general Expired and Valid arms, and any status not listed
    /// reads as malformed.
    /// </summary>
    private static string CheckText(LicenseCheck check) => check.Status switch
    {
        LicenseStatus.Missing => Loc.Get("license_status_missing"),
        LicenseStatus.Malformed => Loc.Get("license_err_malformed"),
        LicenseStatus.BadSignature => Loc.Get("license_err_signature"),
        LicenseStatus.WrongProduct => Loc.F("license_err_product", check.Payload!.Product),
        LicenseStatus.TestKeyNotAccepted => Loc.Get("license_err_test"),
        LicenseStatus.Expired when check.IsEndedTrial =>
            Loc.F("trial_license_ended", Date(check.Payload!.ExpiresAt)),
        LicenseStatus.Expired => Loc.F("license_status_expired", Date(check.Payload!.ExpiresAt)),
        LicenseStatus.Valid when check.IsActiveTrial =>
            Loc.F("trial_license_status", Date(check.Payload!.ExpiresAt)),
        LicenseStatus.Valid => Loc.F("license_status_valid",
            check.Payload!.Holder, Date(check.Payload.ExpiresAt)),
        _ => Loc.Get("license_err_malformed"),
    };

    /// <summary>
    /// Every outcome not listed, Renewed included, reads as the service being unavailable.
    /// </summary>
    private static string RefreshText(RefreshOutcome outcome) => outcome switch
    {
        RefreshOutcome.Inactive => Loc.Get("license_refresh_inactive"),
        RefreshOutcome.NotFound => Loc.Get("license_refresh_not_found"),
        RefreshOutcome.InvalidKey => Loc.Get("license_refresh_invalid"),
        _ => Loc.Get("license_refresh_unavailable"),
    };

    /// <summary>
    /// Produces the short result label inside the last-refresh line; any outcome not listed reads
    /// as "retry".
    /// </summary>
    private static string ResultText(RefreshOutcome outcome) => Loc.Get(outcome switch
    {
        RefreshOutcome.Renewed => "license_result_renewed",
        RefreshOutcome.Inactive => "license_result_inactive",
        RefreshOutcome.InvalidKey => "license_result_invalid",
        RefreshOutcome.NotFound => "license_result_not_found",
        _ => "license_result_retry",
    });

    /// <summary>
    /// Converts to the machine's local time and formats it with the "g" pattern, which gives a
    /// short date plus a short time without seconds in the current culture.
    /// </summary>
    private static string Date(System.DateTimeOffset d)
        => d.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
}
