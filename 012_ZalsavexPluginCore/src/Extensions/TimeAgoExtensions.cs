using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Core.Extensions;

/// <summary>
/// Extensions for DateTime to format relative time differences (e.g., "5 minutes ago").
/// </summary>
public static class TimeAgoExtensions
{
    /// <summary>
    /// Months and years are fixed at 30 and 365 days, so bands are approximate, not calendar-exact.
    /// </summary>
    private const int SecondsPerMinute = 60;
    private const int MinutesPerHour = 60;
    private const int HoursPerDay = 24;
    private const int DaysPerWeek = 7;
    private const int DaysPerMonth = 30;
    private const int DaysPerYear = 365;

    /// <summary>
    /// Converts a DateTime to a human-readable relative time string (e.g., "5 minutes ago", "in 3 hours").
    /// </summary>
    /// <param name="dateTime">The date and time to convert.</param>
    /// <param name="referenceTime">The reference time to calculate against. Defaults to current time.</param>
    /// <returns>A human-readable relative time string.</returns>
    public static string ToTimeAgo(this DateTime dateTime, DateTime? referenceTime = null)
    {
        // Uses local time, so a UTC dateTime needs an explicit UTC referenceTime.
        referenceTime ??= DateTime.Now;
        TimeSpan timeSpan = referenceTime.Value - dateTime;

        // A negative span means dateTime is after the reference, giving "in X" instead of "X ago".
        var isInFuture = timeSpan.TotalSeconds < 0;
        var absoluteSeconds = Math.Abs(timeSpan.TotalSeconds);
        var absoluteMinutes = Math.Abs(timeSpan.TotalMinutes);
        var absoluteHours = Math.Abs(timeSpan.TotalHours);
        var absoluteDays = Math.Abs(timeSpan.TotalDays);
        var suffix = isInFuture ? string.Empty : " " + UIStrings.TimeAgo_Ago;
        var prefix = isInFuture ? UIStrings.TimeAgo_In + " " : string.Empty;

        // Anything under a minute, past or future, returns "just now" with no prefix or suffix.
        if (absoluteSeconds < SecondsPerMinute)
        {
            // "just now"
            var description = UIStrings.TimeAgo_JustNow;
            return description; // "just now"
        }

        // Each band truncates toward zero, so 119 minutes reports 1 hour.
        if (absoluteMinutes < MinutesPerHour)
        {
            // "X minutes ago"
            var minutes = (int)absoluteMinutes;
            var unit = minutes == 1 ? UIStrings.TimeAgo_Minute : UIStrings.TimeAgo_Minutes;
            return $"{prefix}{minutes} {unit}{suffix}";
        }

        if (absoluteHours < HoursPerDay)
        {
            // "X hours ago"
            var hours = (int)absoluteHours;
            var unit = hours == 1 ? UIStrings.TimeAgo_Hour : UIStrings.TimeAgo_Hours;
            return $"{prefix}{hours} {unit}{suffix}";
        }

        if (absoluteDays < DaysPerWeek)
        {
            // "X days ago"
            var days = (int)absoluteDays;
            var unit = days == 1 ? UIStrings.TimeAgo_Day : UIStrings.TimeAgo_Days;
            return $"{prefix}{days} {unit}{suffix}";
        }

        // From 7 to 29 days reports weeks; 29 days gives 4 weeks.
        if (absoluteDays < DaysPerMonth)
        {
            // "X weeks ago"
            var weeks = (int)(absoluteDays / DaysPerWeek);
            var unit = weeks == 1 ? UIStrings.TimeAgo_Week : UIStrings.TimeAgo_Weeks;
            return $"{prefix}{weeks} {unit}{suffix}";
        }

        // From 30 to 364 days reports months; 364 days gives 12 months, not one year.
        if (absoluteDays < DaysPerYear)
        {
            // "X months ago"
            var months = (int)(absoluteDays / DaysPerMonth);
            var unit = months == 1 ? UIStrings.TimeAgo_Month : UIStrings.TimeAgo_Months;
            return $"{prefix}{months} {unit}{suffix}";
        }

        // "X years ago"
        var years = (int)(absoluteDays / DaysPerYear);
        var yearUnit = years == 1 ? UIStrings.TimeAgo_Year : UIStrings.TimeAgo_Years;
        return $"{prefix}{years} {yearUnit}{suffix}";
    }

    /// <summary>
    /// Converts a nullable DateTime to a human-readable relative time string.
    /// </summary>
    /// <param name="dateTime">The nullable date and time to convert.</param>
    /// <param name="referenceTime">The reference time to calculate against. Defaults to current time.</param>
    /// <returns>A human-readable relative time string, or empty string if null.</returns>
    public static string ToTimeAgo(this DateTime? dateTime, DateTime? referenceTime = null)
    {
        // A null date gives an empty string, not "just now".
        return dateTime.HasValue ? dateTime.Value.ToTimeAgo(referenceTime) : string.Empty;
    }
}
