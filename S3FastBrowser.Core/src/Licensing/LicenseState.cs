using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace S3FastBrowser.Core.Licensing;

/// <summary>
/// Zapamćeno stanje licence: ključ koji je admin upisao i rezultat zadnje provjere s portala (obnova).
/// </summary>
public sealed class LicenseState
{
    [JsonPropertyName("key")]
    public string? Key { get; set; }

    [JsonPropertyName("last_refresh_attempt")]
    public DateTimeOffset? LastRefreshAttempt { get; set; }

    [JsonPropertyName("last_refresh_result")]
    [JsonConverter(typeof(JsonStringEnumConverter<RefreshOutcome>))]
    public RefreshOutcome? LastRefreshResult { get; set; }

    /// <summary>Probna licenca je pokrenuta, a poruka o njoj još nije potvrđena.</summary>
    [JsonPropertyName("trial_notice_pending")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public bool TrialNoticePending { get; set; }

    /// <summary>Datum (lokalni, yyyy-MM-dd) zadnjeg prikaza podsjetnika o probi; prikazuje se najviše jednom dnevno.</summary>
    [JsonPropertyName("trial_reminder_shown")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public string? TrialReminderShown { get; set; }

    public static LicenseState Load(string file)
    {
        try
        {
            if (!File.Exists(file)) return new();
            // A file that holds JSON null deserializes to null and is also treated as an empty
            // state.
            return JsonSerializer.Deserialize<LicenseState>(File.ReadAllText(file), JsonOptions) ?? new();
        }
        catch { return new(); }   // Nečitljivo stanje se smatra praznim
    }

    public void Save(string file)
    {
        // The state is written to a temporary file and then moved over the real one. A crash
        // during the write leaves the previous file whole instead of a truncated one.
        var tmp = file + ".tmp";
        File.WriteAllText(tmp, JsonSerializer.Serialize(this, JsonOptions));
        File.Move(tmp, file, overwrite: true);
    }

    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true };
}

/// <summary>Ishod upisa adminova ključa.
/// <see cref="Check"/> opisuje ključ; <see cref="Refresh"/> je ishod obnove koju je <i>ovaj</i> upis pokrenuo,
/// ili <c>null</c> kad obnove nije bilo.</summary>
public sealed record ActivationResult(LicenseCheck Check, RefreshOutcome? Refresh);
