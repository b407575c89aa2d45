/*
 * Builds the Record Video button's text. ScreenToName gives a short screen name only when the
 * call's screen is known and more than one display is connected. Label appends a non-blank name,
 * trimmed, in parentheses: " Left " gives "Record Video (Left)".
 */

namespace VelviRo.Platform.Windows;

/// <summary>
/// The label of the call prompt's Record Video button: it names the display the call is on exactly when there is
/// more than one, and says nothing about it otherwise.
/// </summary>
public static class CallPromptVideoButton
{
    /// <summary>The only thing a single-display prompt ever says about video.</summary>
    public const string Plain = "Record Video";

    /// <summary>
    /// The screen the button names - or null when it names none: only when the call's screen is known and more than
    /// one display is connected.
    /// </summary>
    public static string? ScreenToName(
        ScreenRecorder.MonitorInfo? callScreen,
        int connectedDisplays)
    {
        if (callScreen is not null && connectedDisplays > 1)
            return DisplaySelection.ShortName(callScreen);
        return null;
    }

    /// <summary>The button's label, with the screen in it when there is one.</summary>
    public static string Label(string? screen) =>
        !string.IsNullOrWhiteSpace(screen) ? $"{Plain} ({screen.Trim()})" : Plain;
}
