/*
 * Chooses at most one capture session per poll, applying the detector's rules in a fixed order.
 * The tracked call's process wins outright. Otherwise each session, in walk order, is tested
 * against the declined list, the host's per-name veto, the browser title check and the
 * front-window check, and the first to pass is returned. Each callback runs only when a session
 * reaches its step, and every skip is described in the optional list.
 */
namespace VelviRo.Platform.Windows;

/// <summary>
/// Picks the capture session to treat as the call candidate from one poll's sessions.
/// </summary>
/// <param name="sessions">The active capture sessions, in the order the polling walk visits them.</param>
/// <param name="trackedProcess">
/// The call already in progress, or null. Matched by name: the first session with that name continues the call.
/// </param>
/// <param name="declined">Names the user declined for this call; they are skipped.</param>
/// <param name="isSuppressed">
/// The host's per-name veto: null or false means not suppressed. A throw leaves the candidate in play.
/// </param>
/// <param name="browserForegroundLooksLikeCall">
/// Whether the foreground title looks like a call. Only asked when a browser session reaches that check.
/// </param>
/// <param name="skipped">Where each skip is reported, or null to discard.</param>
/// <param name="appCallInFront">
/// Whether a window of the app's call is in front, for sessions that need it. Null or a throw means not in front.
/// </param>
public static class CallCandidatePicker
{
    public static CaptureSessionInfo? Pick(
        IReadOnlyList<CaptureSessionInfo> sessions,
        string? trackedProcess,
        IReadOnlyCollection<string> declined,
        Func<string, bool>? isSuppressed,
        Func<bool> browserForegroundLooksLikeCall,
        List<string>? skipped = null,
        Func<string, bool>? appCallInFront = null)
    {
        // Continue the call in progress if a session of that process still exists.
        if (trackedProcess != null)
        {
            // The name match ignores case.
            var same = sessions.FirstOrDefault(s => string.Equals(s.ProcessName, trackedProcess, StringComparison.OrdinalIgnoreCase));
            // The record struct's default has a null name and cannot equal a real session, so
            // comparing with default tells "found" from "none".
            if (same != default) return same;
        }

        // Order matters. With a browser listed first whose title doesn't look like a call and an
        // app second, the browser is skipped and the app returned; had the title looked like a
        // call, the browser would have won.
        foreach (CaptureSessionInfo session in sessions)
        {
            if (declined.Contains(session.ProcessName, StringComparer.OrdinalIgnoreCase))
            {
                skipped?.Add($"skipping '{session.ProcessName}' - declined for this call");
                continue;
            }

            bool suppressed = false;
            try { suppressed = isSuppressed?.Invoke(session.ProcessName) ?? false; } catch { /* treat as not suppressed */ }
            if (suppressed)
            {
                skipped?.Add($"skipping '{session.ProcessName}' - suppressed by host (snoozed or already recording)");
                continue;
            }

            // The title callback runs only for browser sessions that got past the declined and
            // veto checks.
            if (session.IsBrowser && !browserForegroundLooksLikeCall()) { skipped?.Add("ignoring browser '" + session.ProcessName + "' - foreground title doesn't look like a call"); continue; }

            if (session.NeedsItsCallInFront && !CallInFront(appCallInFront, session.ProcessName))
            {
                skipped?.Add($"ignoring '{session.ProcessName}' - it holds the mic outside calls too, and no window of its call is in front");
                continue;
            }

            return session;
        }
        return null;
    }

    private static bool CallInFront(Func<string, bool>? appCallInFront, string processName)
    {
        // Without a callback, every session that needs its call in front is taken to be outside a
        // call.
        if (appCallInFront == null) return false;
        try
        {
            return appCallInFront(processName);
        }
        catch { return false; }
    }
}
