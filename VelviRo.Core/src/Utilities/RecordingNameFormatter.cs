using System.Globalization;
using System.Text.RegularExpressions;

namespace VelviRo.Core.Utilities;

/// <summary>
/// The auto-generated folder name for a recording, and the classification for the one that
/// was there before.
///
/// Two formats are read:
///
/// <code>
///   dd-MM-yy-HH-mm-recording      02-07-26-14-30-recording     (current)
///   Recording yyyy-MM-dd HH-mm    Recording 2026-01-05 09-55    (original)
/// </code>
///
/// The current format reads day-first, with every field zero-padded to two digits, and an
/// optional <c>-n</c> suffix after <c>-recording</c>. The <c>-recording</c> terminator is
/// required, so a name the user chose is not mistaken for a generated one.
/// </summary>
public static class RecordingNameFormatter
{
    /// <summary>The format every new auto-generated name uses.</summary>
    private const string CurrentFormat = "dd-MM-yy-HH-mm";

    /// <summary>
    /// The group "mm" is the month and "MM" the minute, the reverse of the .NET format letters; the
    /// suffix "-n" lets duplicate names parse.
    /// </summary>
    private static readonly Regex CurrentShape = new(
        @"^(?<dd>\d{2})-(?<mm>\d{2})-(?<yy>\d{2})-(?<HH>\d{2})-(?<MM>\d{2})-recording(?:-\d+)?$",
        RegexOptions.Compiled);

    private static readonly Regex LegacyShape = new(
        @"^Recording (?<y>\d{4})-(?<m>\d{2})-(?<d>\d{2}) (?<H>\d{2})-(?<M>\d{2})$",
        RegexOptions.Compiled);

    /// <summary>The folder name for a recording started at <paramref name="timestamp"/>.</summary>
    public static string Format(DateTime timestamp)
        => string.Format(CultureInfo.InvariantCulture, "{0:dd-MM-yy-HH-mm}-recording", timestamp);

    /// <summary>The folder name for a recording started now.</summary>
    public static string FormatNow() => Format(DateTime.Now);

    /// <summary>
    /// True if the folder name is one <i>we</i> generated.
    ///
    /// Reads both the current <c>dd-MM-yy-HH-mm-recording</c> and the original
    /// <c>Recording yyyy-MM-dd HH-mm</c> shapes.
    /// </summary>
    public static bool IsRecordingFolderName(string name)
        => CurrentShape.IsMatch(name) || LegacyShape.IsMatch(name);

    /// <summary>
    /// The date encoded in the folder name, or <c>null</c> when it doesn't carry a valid one.
    /// </summary>
    public static DateTime? TryParseFolderDate(string name)
    {
        // The regex only checks shape, so "31-02-26-10-00-recording" matches but holds no real
        // date.
        var match = CurrentShape.Match(name);
        if (match.Success)
        {
            int dd = int.Parse(match.Groups["dd"].Value, CultureInfo.InvariantCulture);
            int mm = int.Parse(match.Groups["mm"].Value, CultureInfo.InvariantCulture);
            int yy = int.Parse(match.Groups["yy"].Value, CultureInfo.InvariantCulture);
            int hh = int.Parse(match.Groups["HH"].Value, CultureInfo.InvariantCulture);
            int mi = int.Parse(match.Groups["MM"].Value, CultureInfo.InvariantCulture);
            try
            {
                // Two-digit year → 2000s.
                return new DateTime(2000 + yy, mm, dd, hh, mi, 0);
            }
            catch
            {
                // ArgumentOutOfRangeException on mm>12 / dd>Calendar.DaysInMonth.
                return null;
            }
        }

        match = LegacyShape.Match(name);
        if (match.Success)
        {
            int y = int.Parse(match.Groups["y"].Value, CultureInfo.InvariantCulture);
            int m = int.Parse(match.Groups["m"].Value, CultureInfo.InvariantCulture);
            int d = int.Parse(match.Groups["d"].Value, CultureInfo.InvariantCulture);
            int hh = int.Parse(match.Groups["H"].Value, CultureInfo.InvariantCulture);
            int mi = int.Parse(match.Groups["M"].Value, CultureInfo.InvariantCulture);
            try
            {
                // The year group has four digits, so the year is always in 0000–9999; year 0000
                // and out-of-range fields throw and return null.
                return new DateTime(y, m, d, hh, mi, 0);
            }
            catch
            {
                return null;
            }
        }

        return null;
    }
}
