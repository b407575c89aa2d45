namespace VelviRo.Platform.Windows;

/// <summary>
/// How a helper process that holds a call's audio is tied to the main app that shows the meeting.
/// </summary>
public enum CallHelperLink
{
    /// <summary>No link was found.</summary>
    None,
    /// <summary>The main app is one of the helper's parents.</summary>
    Parent,
    /// <summary>The main app only runs in the helper's session.</summary>
    SameSession,
}
