using S3FastBrowser.Core.Config;

namespace S3FastBrowser.Core.Licensing;

/// <summary>
/// English: Whole days of the trial left.
/// Português: Dias inteiros de teste restantes.
/// </summary>
public static class TrialPeriod
{
    /// <summary>English: Days left that start the reminder. Português: Dias restantes que iniciam o lembrete.</summary>
    public const int ReminderDays = 7;

    /// <summary>
    /// English: -1 once the trial is over.
    /// Português: -1 quando o teste terminou.
    /// </summary>
    public static int DaysLeft(DateTimeOffset expiresAt, DateTimeOffset now)
    {
        // An expiry at or before now means the trial is over, even if that moment falls on the
        // same calendar day.
        if (expiresAt <= now) return -1;

        // English/Português: The expiry instant itself stays inside the previous
        // day, so an expiry at midnight does not count the day it begins.
        var endsOn = expiresAt.AddTicks(-1).ToOffset(now.Offset).Date;
        // Counts in the caller's offset. For example, an expiry at 2025-03-10T00:00 with now
        // 2025-03-08T15:00 ends on the 9th, which gives 1.
        return (endsOn - now.Date).Days;
    }
}
