/*
 * Turns a DateTime into English relative text by comparing it with the local clock and choosing
 * the largest unit that fits.
 */
namespace Silver.Extensions;

public static class DateTimeExtensions
{
    // "just now", "5 minutes ago", "in 2 days", ... relative to now.
    public static string ToRelativeTime(this DateTime value)
    {
        // Compared with local time, so the value is expected to be local as well.
        TimeSpan span = DateTime.Now - value;
        // The sign is recorded before Duration drops it, so past and future use the same unit
        // logic.
        bool future = span < TimeSpan.Zero;
        span = span.Duration();

        string text;
        if (span.TotalMinutes < 1)
        {
            return "just now";
        }
        else if (span.TotalHours < 1)
        {
            text = Count((int)span.TotalMinutes, "minute");
        }
        else if (span.TotalDays < 1)
        {
            text = Count((int)span.TotalHours, "hour");
        }
        else if (span.TotalDays < 30)
        {
            text = Count((int)span.TotalDays, "day");
        }
        else if (span.TotalDays < 365)
        {
            // Months count as 30 days and years as 365, truncated, e.g. 45 days gives "1 month"
            // and 400 days gives "1 year".
            text = Count((int)(span.TotalDays / 30), "month");
        }
        else
        {
            text = Count((int)(span.TotalDays / 365), "year");
        }

        return future ? "in " + text : text + " ago";
    }

    private static string Count(int n, string unit) => n == 1 ? $"1 {unit}" : $"{n} {unit}s";
}
