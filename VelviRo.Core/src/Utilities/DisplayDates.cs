/*
 * Turns timestamps into short display strings, either a relative phrase such as "5 min ago" or a
 * list label such as "Today 14:05". The public entry points supply the current UTC time, the local
 * zone, the current culture and the shared StringSource, then call internal overloads that accept
 * fixed values instead. Every phrase and date pattern is looked up by key through StringSource. A
 * missing, blank, throwing or malformed entry falls back to the built-in English table. The
 * culture for number and date formatting comes from the language-tag entry, and the regional
 * culture is kept when both share a language.
 */
using System.Globalization;

namespace VelviRo.Core.Utilities;

public static class DisplayDates
{
    public const string JustNowKey = "Date_Relative_JustNow";
    public const string MinutesAgoKey = "Date_Relative_MinutesAgo";
    public const string OneHourAgoKey = "Date_Relative_OneHourAgo";
    public const string HoursAgoKey = "Date_Relative_HoursAgo";
    public const string YesterdayKey = "Date_Relative_Yesterday";
    public const string DaysAgoKey = "Date_Relative_DaysAgo";
    public const string OlderPatternKey = "Date_Relative_OlderPattern";
    public const string TodayAtKey = "Date_List_TodayAt";
    public const string YesterdayAtKey = "Date_List_YesterdayAt";
    public const string TimePatternKey = "Date_List_TimePattern";
    public const string OlderAtPatternKey = "Date_List_OlderPattern";
    public const string LanguageKey = "Date_Language";

    /// <summary>
    /// Fallback text for every key, read directly by Get, Fill and FormatDate, so any key they are
    /// given must have an entry here or the indexer throws KeyNotFoundException.
    /// </summary>
    internal static readonly IReadOnlyDictionary<string, string> English =
        new Dictionary<string, string>(StringComparer.Ordinal)
        {
            [JustNowKey] = "Just now",
            [MinutesAgoKey] = "{0} min ago",
            [OneHourAgoKey] = "1 hour ago",
            [HoursAgoKey] = "{0} hours ago",
            [YesterdayKey] = "Yesterday",
            [DaysAgoKey] = "{0} days ago",
            [OlderPatternKey] = "MMM d",
            [TodayAtKey] = "Today {0}",
            [YesterdayAtKey] = "Yesterday {0}",
            [TimePatternKey] = "HH:mm",
            [OlderAtPatternKey] = "MMM d, HH:mm",
            [LanguageKey] = "en-US",
        };

    /// <summary>
    /// Resolver from key to translated text, shared by all callers; when null, every string and
    /// pattern comes from English.
    /// </summary>
    public static Func<string, string>? StringSource { get; set; }

    public static string FormattedTime(DateTime timestamp)
        => FormattedTime(timestamp, DateTime.UtcNow, TimeZoneInfo.Local,
                         CultureInfo.CurrentCulture, StringSource);

    public static string RelativeTime(DateTime timestamp)
        => RelativeTime(timestamp, DateTime.UtcNow, TimeZoneInfo.Local,
                        CultureInfo.CurrentCulture, StringSource);

    public static string RelativeTime(DateTimeOffset timestamp)
        => RelativeTime(timestamp.UtcDateTime);

    internal static string FormattedTime(
        DateTime timestamp, DateTime now, TimeZoneInfo zone, CultureInfo regional,
        Func<string, string>? strings)
    {
        var culture = FormatCulture(regional, strings);
        var local = InZone(timestamp, zone);

        // Counts calendar days between local dates, not elapsed hours: 23:50 yesterday seen at
        // 00:10 today gives 1 ("Yesterday 23:50") after only 20 minutes, while a future date
        // (negative) or two or more days falls through to the full date-and-time pattern.
        int calendarDays = (InZone(now, zone).Date - local.Date).Days;
        if (calendarDays is 0 or 1)
        {
            string clock = FormatDate(local, TimePatternKey, culture, strings);
            return Fill(calendarDays == 0 ? TodayAtKey : YesterdayAtKey, clock, culture, strings);
        }
        return FormatDate(local, OlderAtPatternKey, culture, strings);
    }

    internal static string RelativeTime(
        DateTime timestamp, DateTime now, TimeZoneInfo zone, CultureInfo regional,
        Func<string, string>? strings)
    {
        var culture = FormatCulture(regional, strings);
        // Elapsed time is taken on UTC values, so the zone does not matter here; a timestamp in
        // the future gives negative seconds and therefore "Just now".
        double seconds = (AsUtc(now) - AsUtc(timestamp)).TotalSeconds;

        if (seconds < 60)
            return Get(JustNowKey, strings);
        if (seconds < 3600)
            return Fill(MinutesAgoKey, (int)(seconds / 60), culture, strings);
        if (seconds < 24 * 3600)
        {
            // Truncates: 5,400 s gives 1 and the fixed "1 hour ago" text, 7,200 s gives "2 hours
            // ago".
            int hours = (int)(seconds / 3600);
            return hours == 1 ? Get(OneHourAgoKey, strings)
                              : Fill(HoursAgoKey, hours, culture, strings);
        }
        // Between 24 and 48 elapsed hours this says "Yesterday" by duration alone, unlike the
        // calendar-day test in FormattedTime.
        if (seconds < 48 * 3600)
            return Get(YesterdayKey, strings);
        if (seconds < 7 * 24 * 3600)
            return Fill(DaysAgoKey, (int)(seconds / 86_400), culture, strings);

        // Only at a week or more does the zone matter, turning the timestamp into a local date.
        return FormatDate(InZone(timestamp, zone), OlderPatternKey, culture, strings);
    }

    internal static CultureInfo FormatCulture(CultureInfo regional, Func<string, string>? strings)
    {
        // An unknown tag throws CultureNotFoundException, an ArgumentException, and leaves the
        // invariant culture.
        string tag = (Lookup(LanguageKey, strings) ?? English[LanguageKey]).Trim();
        CultureInfo language;
        try
        {
            language = CultureInfo.GetCultureInfo(tag);
        }
        catch (ArgumentException)
        {
            language = CultureInfo.InvariantCulture;
        }

        // With an en-GB regional culture and an "en-US" tag, en-GB is kept so its own date and
        // number conventions apply; a different language, such as a "de-DE" tag, uses the tag's
        // culture.
        if (string.Equals(regional.TwoLetterISOLanguageName,
                          language.TwoLetterISOLanguageName,
                          StringComparison.OrdinalIgnoreCase))
        {
            return regional;
        }
        return language;
    }

    /// <summary>
    /// Unspecified kinds are relabelled as UTC without any shift, so callers must pass either a
    /// true UTC value or one marked Local.
    /// </summary>
    private static DateTime AsUtc(DateTime t) => t.Kind switch
    {
        DateTimeKind.Utc => t,
        DateTimeKind.Local => t.ToUniversalTime(),
        _ => DateTime.SpecifyKind(t, DateTimeKind.Utc),
    };

    private static DateTime InZone(DateTime t, TimeZoneInfo zone)
    {
        var utc = AsUtc(t);
        try
        {
            return TimeZoneInfo.ConvertTimeFromUtc(utc, zone);
        }
        catch (ArgumentException)
        {
            // If conversion fails, the unshifted UTC value is shown instead of throwing.
            return utc;
        }
    }

    /// <summary>
    /// Returns null when there is no source, the text is blank or the source throws, so every
    /// caller can fall back with ??.
    /// </summary>
    private static string? Lookup(string key, Func<string, string>? strings)
    {
        if (strings is null)
            return null;
        try
        {
            string? value = strings(key);
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string Get(string key, Func<string, string>? strings)
        => Lookup(key, strings) ?? English[key];

    private static string Fill(string key, object? arg, CultureInfo culture, Func<string, string>? strings)
    {
        if (Lookup(key, strings) is { } template)
        {
            try
            {
                // A template that does not fit one argument, such as "{1}", throws FormatException
                // and falls through to the English template below.
                return string.Format(culture, template, arg);
            }
            catch (FormatException)
            {
            }
        }
        return string.Format(culture, English[key], arg);
    }

    /// <summary>
    /// Tries the translated pattern and then the English pattern in the chosen culture. Values
    /// outside that culture's calendar range throw ArgumentOutOfRangeException and are finally
    /// formatted with the invariant culture.
    /// </summary>
    private static string FormatDate(DateTime value, string patternKey, CultureInfo culture, Func<string, string>? strings)
    {
        if (Lookup(patternKey, strings) is { } pattern)
        {
            try
            {
                return value.ToString(pattern, culture);
            }
            catch (FormatException)
            {
            }
            catch (ArgumentOutOfRangeException)
            {
            }
        }

        try
        {
            return value.ToString(English[patternKey], culture);
        }
        catch (ArgumentOutOfRangeException)
        {
            return value.ToString(English[patternKey], CultureInfo.InvariantCulture);
        }
    }
}
