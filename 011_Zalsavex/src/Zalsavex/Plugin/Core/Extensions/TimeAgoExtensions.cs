/*
 * Formats the gap between a time and a reference time as relative text built from UIStrings
 * resources: a prefix, a count, a unit and a suffix. It picks the first unit whose threshold the
 * gap stays under. Months and years are approximated as 30 and 365 days, and all counts are
 * truncated, not rounded.
 */
using System;
using Zalsavex.Plugin.Resources;

namespace Zalsavex.Plugin.Core.Extensions;

public static class TimeAgoExtensions
{
    private const int SecondsPerMinute = 60;
    private const int MinutesPerHour = 60;
    private const int HoursPerDay = 24;
    private const int DaysPerWeek = 7;
    private const int DaysPerMonth = 30;
    private const int DaysPerYear = 365;


    public static string ToTimeAgo(this DateTime dateTime, DateTime? referenceTime = null)
    {
        // Defaults to the local current time when no reference is given.
        referenceTime ??= DateTime.Now;
        TimeSpan timeSpan = referenceTime.Value - dateTime;

        // A negative span means dateTime lies after the reference. Absolute values let past and
        // future share the thresholds below.
        var isFuture = timeSpan.TotalSeconds < 0;

        var totalSeconds = Math.Abs(timeSpan.TotalSeconds);
        var totalMinutes = Math.Abs(timeSpan.TotalMinutes);
        var totalHours = Math.Abs(timeSpan.TotalHours);
        var totalDays = Math.Abs(timeSpan.TotalDays);

        string timeAgo;
        var suffix = isFuture ? string.Empty : " " + UIStrings.TimeAgo_Ago;
        var prefix = isFuture ? UIStrings.TimeAgo_In + " " : string.Empty;

        // Under a minute in either direction, the text is the just-now string with no prefix or
        // suffix.
        if (totalSeconds < SecondsPerMinute)
        {
            timeAgo = UIStrings.TimeAgo_JustNow;
            suffix = string.Empty;
            prefix = string.Empty;
        }
        else if (totalMinutes < MinutesPerHour)
        {
            var minutes = (int)totalMinutes;
            var unit = minutes == 1 ? UIStrings.TimeAgo_Minute : UIStrings.TimeAgo_Minutes;
            timeAgo = $"{minutes} {unit}";
        }
        else if (totalHours < HoursPerDay)
        {
            // Truncation means 119 minutes gives 1 hour, using the singular unit.
            var hours = (int)totalHours;
            var unit = hours == 1 ? UIStrings.TimeAgo_Hour : UIStrings.TimeAgo_Hours;
            timeAgo = $"{hours} {unit}";
        }
        else if (totalDays < DaysPerWeek)
        {
            var days = (int)totalDays;
            var unit = days == 1 ? UIStrings.TimeAgo_Day : UIStrings.TimeAgo_Days;
            timeAgo = $"{days} {unit}";
        }
        else if (totalDays < DaysPerMonth)
        {
            // Days 7 through 29 become weeks, so 20 days gives 2 weeks and 29 days gives 4 weeks.
            var weeks = (int)(totalDays / DaysPerWeek);
            var unit = weeks == 1 ? UIStrings.TimeAgo_Week : UIStrings.TimeAgo_Weeks;
            timeAgo = $"{weeks} {unit}";
        }
        else if (totalDays < DaysPerYear)
        {
            // With 30-day months, 364 days gives 12 months rather than a year.
            var months = (int)(totalDays / DaysPerMonth);
            var unit = months == 1 ? UIStrings.TimeAgo_Month : UIStrings.TimeAgo_Months;
            timeAgo = $"{months} {unit}";
        }
        else
        {
            // For example, 800 days gives 2 years.
            var years = (int)(totalDays / DaysPerYear);
            var unit = years == 1 ? UIStrings.TimeAgo_Year : UIStrings.TimeAgo_Years;
            timeAgo = $"{years} {unit}";
        }

        return prefix + timeAgo + suffix;
    }
    
    // for nullable + if null return empty string
    public static string ToTimeAgo(this DateTime? dateTime, DateTime? referenceTime = null)
    {
        if (dateTime != null)
            return dateTime.Value.ToTimeAgo(referenceTime);

        return string.Empty;
    }
}
