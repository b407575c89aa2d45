/*
 * Describes a helper app that can carry a call's audio for another app, and sorts the helper's
 * windows. IsMeetingWindow needs a positive class match that no excluded title vetoes.
 * IsNeverTheMeeting rejects floating windows or excluded titles without looking at the class, so a
 * window can pass neither test.
 */
namespace VelviRo.Platform.Windows;

/// <summary>
/// A helper app the call's audio can live in instead of the call app - and the
/// windows that are that app's meeting window, as opposed to its other windows
/// or the floating controls it pops up.
///
/// <para>Window classes and titles match case-insensitively; titles are
/// compared trimmed and exactly.</para>
/// </summary>
public sealed record CallHelperApp(
    string Helper,
    string App,
    IReadOnlyList<string> MeetingWindowClasses,
    IReadOnlyList<string> NotMeetingTitles)
{
    /// <summary>
    /// True when the window carries one of the meeting window classes and none
    /// of the titles that are known not to be the meeting.
    /// </summary>
    public bool IsMeetingWindow(TopLevelWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // A window whose class is unknown is never taken as the meeting window.
        if (string.IsNullOrEmpty(window.ClassName)) return false;
        if (!MeetingWindowClasses.Contains(window.ClassName,
                StringComparer.OrdinalIgnoreCase))
        { return false; }
        // A null title counts as empty, and trimming lets a padded title such as " Chat " match an
        // excluded "Chat".
        var title = window.Title?.Trim() ?? string.Empty;
        return !NotMeetingTitles.Contains(title, StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// True when the window is certainly not the meeting surface - it is
    /// floating, or its title is one of the titles that are not the meeting.
    /// </summary>
    public bool IsNeverTheMeeting(TopLevelWindow window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // Floating is checked first, so a floating window is rejected whatever its title.
        if (window.Floating) return true;
        var title = window.Title?.Trim() ?? string.Empty;
        return NotMeetingTitles.Contains(title, StringComparer.OrdinalIgnoreCase);
    }
}
