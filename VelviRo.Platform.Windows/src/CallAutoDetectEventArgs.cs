/*
 * Carries a call event's process name, its pid (0 when not given), and a display name that falls
 * back to the process name whenever the given name is null, empty or whitespace.
 */
namespace VelviRo.Platform.Windows;

/// <summary>
/// Call event payload: which process holds the session, its process id, and the name it is shown under
/// (falls back to the process name when no display name is known).
/// </summary>
public sealed class CallAutoDetectEventArgs : EventArgs
{
    public string ProcessName { get; }
    public int ProcessId { get; }
    public string DisplayName { get; }

    public CallAutoDetectEventArgs(string processName, int processId = 0, string? displayName = null)
    {
        ProcessName = processName;
        ProcessId = processId;
        DisplayName = string.IsNullOrWhiteSpace(displayName) ? processName : displayName;
    }
}
