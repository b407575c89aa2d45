namespace VelviRo.Platform.Windows;

/// <summary>
/// How <see cref="CallWindowFinder"/> picked the window a call was attributed to.
/// </summary>
public enum CallWindowReason
{
    /// <summary>A browser window whose title looks like the call.</summary>
    TitleMatch,
    /// <summary>The call app's meeting window, or its own best window.</summary>
    CallApp,
    /// <summary>The main app's meeting window, reached through the helper that holds the audio.</summary>
    HelperApp,
    /// <summary>Fallback: the browser's best window, which is in the foreground.</summary>
    BestWindowForeground,
    /// <summary>Fallback: the browser's best docked window, not in the foreground.</summary>
    BestWindowDocked,
}
