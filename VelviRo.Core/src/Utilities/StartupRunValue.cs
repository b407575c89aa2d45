namespace VelviRo.Core.Utilities;

/// <summary>
/// The value stored for start-at-login: the quoted exe path followed by the tray argument.
/// An older form held the bare path only; the reader recognises both and can tell which
/// form it is looking at.
/// </summary>
public static class StartupRunValue
{
    public const string TrayArgument = "--tray";

    /// <summary>The value to write: the quoted exe path plus the tray argument.</summary>
    public static string Build(string exePath) => "\"" + exePath + "\" " + TrayArgument;

    /// <summary>
    /// True when the stored value names our own exe at all, whatever its shape, so a shape
    /// change is distinguishable from disabling.
    ///
    /// This compares file names, not full paths, so a value pointing at the exe in another
    /// location still counts as ours. The cost: an unrelated program with the same file name
    /// also reads as ours.
    /// </summary>
    public static bool IsOurs(string? storedValue, string exePath)
    {
        var existing = ExtractExePath(storedValue);
        if (existing is null)
        {
            return false;
        }

        // Only file names are compared, ignoring case, so a value naming another copy of the exe
        // elsewhere still counts as ours.
        return string.Equals(Path.GetFileName(existing), Path.GetFileName(exePath), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>True when the stored value names this exe's path and carries the tray argument.</summary>
    public static bool IsCurrent(string? storedValue, string exePath)
    {
        var existing = ExtractExePath(storedValue);
        if (existing is null)
        {
            return false;
        }

        if (!PathsEqual(existing, exePath))
        {
            return false;
        }

        // The value is not null here, since ExtractExePath returned a path; any argument may
        // match, not just the first.
        return ExtractArguments(storedValue!).Any(a => string.Equals(a, TrayArgument, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Pull the exe path out of a stored value. Two shapes are expected: the current
    /// <c>"path" --tray</c> and the older <c>"path"</c>. An unquoted spelling is read too,
    /// up to the first space.
    ///
    /// A quoted value with no closing quote yields everything after the opening quote.
    /// </summary>
    internal static string? ExtractExePath(string? storedValue)
    {
        if (string.IsNullOrWhiteSpace(storedValue))
        {
            return null;
        }

        var trimmed = storedValue.Trim();

        if (trimmed[0] == '"')
        {
            var close = trimmed.IndexOf('"', startIndex: 1);
            // With the closing quote missing, all text after the opening quote, arguments
            // included, is taken as the path.
            return close < 0 ? trimmed[1..].Trim() : trimmed[1..close].Trim();
        }

        var space = trimmed.IndexOf(' ');
        // An unquoted path containing a space is cut short, e.g. C:\Program Files\x.exe gives
        // C:\Program.
        return space < 0 ? trimmed : trimmed[..space];
    }

    internal static IReadOnlyList<string> ExtractArguments(string storedValue)
    {
        var rest = storedValue.Trim();

        string argumentText;
        if (rest[0] == '"')
        {
            var close = rest.IndexOf('"', startIndex: 1);
            // With no closing quote there are no arguments, which matches ExtractExePath taking
            // the whole rest as the path.
            argumentText = close < 0 ? string.Empty : rest[(close + 1)..];
        }
        else
        {
            var space = rest.IndexOf(' ');
            argumentText = space < 0 ? string.Empty : rest[space..];
        }

        return argumentText.Split(' ', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
    }

    private static bool PathsEqual(string a, string b)
    {
        string Normalize(string p)
        {
            try
            {
                // GetFullPath throws on malformed paths; the raw string is then compared instead,
                // so a bad value simply fails to match.
                return Path.GetFullPath(p).TrimEnd(Path.DirectorySeparatorChar);
            }
            catch
            {
                return p;
            }
        }

        return string.Equals(Normalize(a), Normalize(b), StringComparison.OrdinalIgnoreCase);
    }
}
