using System.Globalization;
using S3FastBrowser.Core.Localization;

namespace S3FastBrowser.App.Services;

/// <summary>Localized texts of the trial countdown, shared by the status bar and the notices.</summary>
public static class TrialText
{
    public static string DaysLeft(int days) => days switch
    {
        <= 0 => Loc.Get("trial_last_day"),
        1 => Loc.Get("trial_day_left"),
        _ => Loc.F("trial_days_left", days),
    };

    public static string EndDate(DateTimeOffset expires) =>
        expires.ToLocalTime().ToString("g", CultureInfo.CurrentCulture);

    public static string Reminder(int days, DateTimeOffset expires) =>
        Loc.F("trial_reminder_text", DaysLeft(days), EndDate(expires));
}
