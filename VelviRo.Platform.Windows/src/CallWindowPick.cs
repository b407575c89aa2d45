/*
 * Holds the window a call was attributed to and the reason for the pick, and turns that pick into
 * a log sentence. IsTheCallsWindow separates the three direct picks from the fallbacks. Describe
 * switches on the reason, and splits helper-app picks by whether the link is SameSession.
 */
namespace VelviRo.Platform.Windows;

/// <summary>
/// The window a call was attributed to on Windows: the top-level window the call
/// could be on, its process image, the root process id, and how the pick was
/// made - the reason is what the log names.
/// </summary>
public sealed record CallWindowPick(
    TopLevelWindow Window,
    CallWindowReason Reason,
    string ImageName,
    int RootPid,
    // For CallWindowReason.HelperApp: the helper the call window was reached through, null otherwise.
    string? HelperImage = null,
    // For CallWindowReason.HelperApp: how the meeting window is tied to the helper; None otherwise.
    CallHelperLink Link = CallHelperLink.None)
{
    /// <summary>True when the pick was made as the call's own window, not as a fallback.</summary>
    public bool IsTheCallsWindow => Reason is
        CallWindowReason.TitleMatch or CallWindowReason.CallApp or CallWindowReason.HelperApp;

    /// <summary>The reason, as a sentence for the debug log.</summary>
    public string Describe()
    {
        // GetFileNameWithoutExtension drops the folder and the extension, so an image path ending
        // in app.exe reads as app in every sentence.
        var app = System.IO.Path.GetFileNameWithoutExtension(ImageName);
        // The handle prints as uppercase hex after 0x, so a handle of 4660 reads as 0x1234.
        var window = $"0x{Window.Handle.ToInt64():X}";
        // The first matching arm wins, so the guarded HelperApp arm must stay above the unguarded
        // one. Any reason not listed falls to the final used-last sentence.
        return Reason switch
        {
            CallWindowReason.TitleMatch =>
                $"the {app} window {window}, whose title looks like the call",
            CallWindowReason.CallApp => $"the {app} window {window}",
            CallWindowReason.HelperApp when Link is not CallHelperLink.SameSession =>
                $"the {app} meeting window {window} - " +
                $"{System.IO.Path.GetFileNameWithoutExtension(HelperImage)}, " +
                $"which {app} started, holds the call's audio",
            CallWindowReason.HelperApp =>
                $"the {app} meeting window {window} - " +
                $"{System.IO.Path.GetFileNameWithoutExtension(HelperImage)} holds the call's audio, " +
                $"and the {app} in its session shows the meeting (its parent is not {app})",
            CallWindowReason.BestWindowForeground =>
                $"the {app} window {window} in the foreground - no {app} window's title looks like the call",
            _ => $"the {app} window {window} used last - no {app} window's title looks like the call",
        };
    }
}
