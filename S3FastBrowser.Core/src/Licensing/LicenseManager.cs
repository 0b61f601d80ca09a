using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading;
using System.Threading.Tasks;
using S3FastBrowser.Core.Config;
using S3FastBrowser.Core.Localization;
using S3FastBrowser.Core.Updates;

namespace S3FastBrowser.Core.Licensing;

/// <summary>Ishod pokušaja pokretanja probe.</summary>
public enum TrialStartStatus
{
    /// <summary>probna licenca je instalirana i valjana, nova ili obnovljena za ovu instalaciju.</summary>
    Active,
    /// <summary>server kaže ili da je probna licenca istekla ili da je već iskorištena na ovom računalu.</summary>
    Ended,
    /// <summary>mreža, odziv, odgovor bez ključa ili lokalno neizvršavanje: nije stečena nova probna licenca.</summary>
    Failed,
}

/// <summary>
/// Ishod jednog pokušaja pokretanja probe: stanje za prikaz i ishod koji je vratio portal.
/// </summary>
public sealed record TrialStartResult(
    TrialStartStatus Status,
    TrialOutcome Outcome,
    bool Started = false);

/// <summary>
/// Upravlja pohranjenom licencom u appdir/license.json: prihvaća ključ koji upiše admin, pokreće probnu
/// licencu na serveru, pamti poruku o njoj i periodički obnavlja licencu pred istek (vidi
/// <see cref="RunPeriodicRefreshAsync"/>).
/// </summary>
public sealed class LicenseManager
{
    private readonly LicenseClient _client;
    private readonly string _file;
    private readonly TimeProvider _time;
    private readonly IReadOnlyList<string> _publicKeys;
    private readonly bool _acceptTestKeys;
    private readonly Func<string> _machineId;
    private readonly LicenseState _state;
    private readonly SemaphoreSlim _refreshLock = new(1, 1);
    private bool _rejected;

    /// <summary>Koliko prije isteka se licenca pokušava obnoviti.</summary>
    public static readonly TimeSpan RenewWindow = TimeSpan.FromDays(7);

    /// <summary>Razmak između pokušaja kad je licenca još valjana.</summary>
    public static readonly TimeSpan RetryInterval = TimeSpan.FromHours(20);

    /// <summary>Razmak između pokušaja kad je licenca već istekla.</summary>
    public static readonly TimeSpan ExpiredRetryInterval = TimeSpan.FromHours(1);

    public LicenseManager(LicenseClient client, string? file = null, TimeProvider? time = null,
        IReadOnlyList<string>? publicKeys = null, bool? acceptTestKeys = null, Func<string>? machineId = null)
    {
        _client = client;
        _file = file ?? AppPaths.LicenseFile;
        _time = time ?? TimeProvider.System;
        _publicKeys = publicKeys ?? LicenseKey.PublicKeys;
        _acceptTestKeys = acceptTestKeys ?? LicenseKey.AcceptTestKeys;
        _machineId = machineId ?? (() => MachineId.Get());
        _state = LicenseState.Load(_file);
    }

    public LicenseClient Client => _client;

    /// <summary>Trenutno spremljen ključ (normaliziran u <see cref="ActivateAsync"/>) za samo čitanje.</summary>
    public string? Key => _state.Key;

    public bool HasKey => LicenseKey.Normalize(_state.Key).Length > 0;

    /// <summary>Što stanje dopušta sad, prema spremljenom ključu.</summary>
    public LicenseCheck Current => Check(_state.Key);

    public RefreshOutcome? LastRefresh => _state.LastRefreshResult;  // ishod zadnjeg PRIMLJENOG odgovora, ne mrežni pokušaj
    public DateTimeOffset? LastRefreshAttempt => _state.LastRefreshAttempt;


    /// <summary>Mrežna obnova je u tijeku.</summary>
    public bool IsRefreshing { get; private set; }

    /// <summary>Može se javiti na bilo kojoj niti; pogled se sam vraća na UI nit.</summary>
    public event Action? Changed;

    /// <summary>Provjera ključa s javnim ključevima i postavkama ovog upravitelja.</summary>
    public LicenseCheck Check(string? key) => LicenseKey.Check(key, _time.GetUtcNow(), _publicKeys, _acceptTestKeys);

    /// <summary>
    /// Upiše ključ koji je admin zalijepio; ako ključ nije valjan (npr. istekao), odmah ga pokuša obnoviti s portala.
    /// </summary>
    public async Task<ActivationResult> ActivateAsync(string? key, CancellationToken ct = default)
    {
        var normalized = LicenseKey.Normalize(key);
        var check = Check(normalized);
        if (!check.CanRefresh) return new(check, null);           // Prazan ili loše formiran ključ se ne sprema

        var changed = normalized != _state.Key;
        // A bad key is stored only if the current key is not valid either, so pasting an expired
        // key never replaces a working licence.
        if (check.IsValid || !Current.IsValid)   // Spremamo ispravan ključ; loš se javlja, a ispravan ne gubi
            if (changed) Store(normalized);
        if (check.IsValid) return new(check, null);                // Valjan ključ ne treba obnovu

        // The normalized key is refreshed even when it was not stored. Current afterwards reflects
        // whatever key the refresh saved.
        var outcome = await RefreshAsync(normalized, ct).ConfigureAwait(false);
        return new(Current, outcome);
    }

    /// <summary>
    /// Pokreće probnu licencu za ovaj identitet stroja.
    /// </summary>
    public async Task<TrialStartResult> StartTrialAsync(CancellationToken ct = default)
    {
        // The trial request takes the same lock as refresh, so a trial key and a refreshed key
        // cannot be stored at the same moment.
        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            string machine;
            // Reading the machine id runs off the calling thread. Any failure other than
            // cancellation is reported as Failed rather than thrown.
            try { machine = await Task.Run(_machineId, ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException)
            { return new(TrialStartStatus.Failed, TrialOutcome.Failed); }

            var version = UpdateChecker.CurrentVersion.ToString(3);
            var trial = await _client.RequestTrialAsync(machine, Loc.Language, version, ct).ConfigureAwait(false);
            if (trial.Outcome != TrialOutcome.Issued)
                return new(TrialStartStatus.Failed, trial.Outcome);

            var key = LicenseKey.Normalize(trial.Key);
            var check = Check(key);
            if (check.IsValid)
            {
                // A valid trial key never replaces a valid stored licence; the call still reports
                // Active.
                if (!Current.IsValid)
                    Store(key, trialNoticePending: check.IsActiveTrial);
                return new(TrialStartStatus.Active, trial.Outcome, trial.Started);
            }
            if (check.IsEndedTrial)
            {
                // An ended trial key is stored only when the current key cannot even be refreshed,
                // so it never overwrites a usable licence.
                if (!Current.CanRefresh) Store(key);
                return new(TrialStartStatus.Ended, trial.Outcome, trial.Started);
            }

            // Odgovor je Issued, ali njegov sadržaj nije probna licenca: ne preuzima se.
            return new(TrialStartStatus.Failed, TrialOutcome.Failed);
        }
        finally { _refreshLock.Release(); }
    }

    /// <summary>Registrirano izdanje probe koliko još dana traje (0 = danas posljednji), ili <c>null</c> kad
    /// spremljeni ključ nije aktivna probna licenca.</summary>
    public int? TrialDaysLeft
    {
        get
        {
            var check = Current;
            if (!check.IsActiveTrial) return null;
            // Local time is used, so the count of days left follows the user's calendar day.
            var days = TrialPeriod.DaysLeft(check.Payload!.ExpiresAt, _time.GetLocalNow());
            return days >= 0 ? days : null;
        }
    }

    /// <summary>Poruka o pokrenutoj probi čeka potvrdu, a proba je još aktivna.</summary>
    public bool IsTrialNoticePending => _state.TrialNoticePending && Current.IsActiveTrial;

    public void AcknowledgeTrialNotice() { _state.TrialNoticePending = false; _state.TrialReminderShown = Today(); TrySave(); }

    public bool IsTrialReminderDue()
    {
        var days = TrialDaysLeft;
        // A reminder is due in the last 7 days of an active trial, at most once per local date. A
        // null days value is never due.
        return days is <= 7 && _state.TrialReminderShown != Today();
    }

    /// <summary>Bilježi da je podsjetnik danas prikazan.</summary>
    public void MarkTrialReminderShown() { _state.TrialReminderShown = Today(); TrySave(); }

    /// <summary>Je li obnova na redu — licenca je istekla ili joj je preostalo manje od <see cref="RenewWindow"/>.
    /// Probne i neobnovljive licence se preskaču; razmak između pokušaja ovisi o tome je li licenca još valjana.</summary>
    public bool IsRefreshDue()
    {
        // After the portal rejects the key as InvalidKey or NotFound, automatic refresh stops
        // until a new key is stored or the process restarts, because _rejected is not saved.
        if (_rejected) return false;
        var check = Current;
        if (!check.CanRefresh) return false;
        if (check.IsTrial) return false;     // Probna licenca se ne produljuje

        var now = _time.GetUtcNow();
        // Refreshing starts only when 7 days or less are left. For example, with 8 days left
        // nothing happens.
        if (check.Payload!.ExpiresAt - now > RenewWindow) return false;                          // Obnova prerano
        var since = _state.LastRefreshAttempt;
        // Retries wait 20 hours while the key is still valid but only 1 hour once it has expired,
        // so an expired licence recovers sooner.
        var interval = check.IsValid ? RetryInterval : ExpiredRetryInterval;
        return since is null || now - since.Value >= interval;
    }

    /// <summary>Obnovi licencu ako je došlo vrijeme (vidi <see cref="IsRefreshDue"/>).</summary>
    public async Task<RefreshOutcome?> RefreshIfDueAsync(CancellationToken ct = default)
    {
        if (!IsRefreshDue()) return null;
        return await RefreshAsync(ct).ConfigureAwait(false);
    }

    /// <summary>Prisili obnovu spremljenog ključa.</summary>
    public Task<RefreshOutcome> RefreshAsync(CancellationToken ct = default) =>
        Current.CanRefresh ? RefreshAsync(_state.Key, ct) : Task.FromResult(RefreshOutcome.InvalidKey);

    /// <summary>Periodička obnova svakih <paramref name="every"/> dok se ne otkaže; greške pojedinog pokušaja se zanemaruju.</summary>
    public async Task RunPeriodicRefreshAsync(TimeSpan every, CancellationToken ct = default)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Errors from one attempt are swallowed so the loop keeps running; only
                // cancellation ends it.
                try { await RefreshIfDueAsync(ct).ConfigureAwait(false); }
                catch (Exception e) when (e is not OperationCanceledException) { }
                await Task.Delay(every, _time, ct).ConfigureAwait(false);
            }
        }
        catch (OperationCanceledException) { }
    }

    private async Task<RefreshOutcome> RefreshAsync(string? key, CancellationToken ct)
    {
        await _refreshLock.WaitAsync(ct).ConfigureAwait(false);
        // IsRefreshing is set only after the lock is taken, so it reflects the call that is
        // actually talking to the portal.
        IsRefreshing = true;
        Changed?.Invoke();
        try
        {
            var result = await _client.RefreshAsync(key, ct).ConfigureAwait(false);
            var outcome = result.Outcome;
            if (outcome == RefreshOutcome.Renewed)
            {
                // Vraćeni ključ mora biti valjan; inače se obnova smatra neuspjelom.
                var refreshed = LicenseKey.Normalize(result.Key);
                // A refreshed key is written to memory here and saved only through TrySave below.
                if (Check(refreshed).IsValid) _state.Key = refreshed;
                else outcome = RefreshOutcome.Failed;
            }
            // If the key changed while the request was running, a failed outcome is not recorded,
            // so it cannot be charged against the new key. A successful refresh still replaces the
            // key.
            if (key == _state.Key || outcome == RefreshOutcome.Renewed)   // Ishod za u međuvremenu promijenjen ključ se ne bilježi
            {
                _state.LastRefreshAttempt = _time.GetUtcNow();
                _state.LastRefreshResult = outcome;
                _rejected = outcome is RefreshOutcome.InvalidKey or RefreshOutcome.NotFound;
                TrySave();
            }
            return outcome;
        }
        finally
        {
            IsRefreshing = false;
            _refreshLock.Release();
            // Changed is raised after the lock is released, so a handler that starts another
            // refresh does not wait on this one.
            Changed?.Invoke();
        }
    }

    private void Store(string key, bool trialNoticePending = false)
    {
        _state.Key = key;
        // A new key drops all refresh history, trial notice and reminder state that belonged to
        // the old key.
        _state.LastRefreshAttempt = null;
        _state.LastRefreshResult = null;
        _state.TrialNoticePending = trialNoticePending;
        _state.TrialReminderShown = null;
        _rejected = false;                                           // Novi ključ, nov pokušaj
        // Unlike TrySave, this save throws on failure, so the caller learns when a newly entered
        // key could not be written.
        _state.Save(_file);
        Changed?.Invoke();
    }

    private string Today() => _time.GetLocalNow().ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);

    /// <summary>
    /// A failed save is ignored. The in-memory state stays updated, so the reported outcome still
    /// shows for this session.
    /// </summary>
    private void TrySave() { try { _state.Save(_file); } catch { } }   // Javljeni ishod ostaje prikazan
}
