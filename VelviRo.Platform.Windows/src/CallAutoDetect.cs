/*
 * Polls the microphone on a background loop and turns "an allowed comms process holds an active
 * capture session" into CallStarted and CallEnded events. On each tick CollectAllowedSessions
 * gathers allowed sessions from every active capture device. FindActiveCommsCaptureProcess then
 * drops released declines and hands the sessions to CallCandidatePicker with lazy
 * foreground-window checks, and PollLoopAsync runs the start debounce against the chosen name. The
 * candidate name, start time, pid, display name and tracked call are plain fields shared by the
 * poll thread and DeclineCurrentCall/ForgetCurrentCall; only the declined set is locked. No events
 * fire before Start, and StopAsync or Dispose ends the loop.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Text;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using VelviRo.Core.Models;

namespace VelviRo.Platform.Windows;

/// <summary>
/// App-based call-start detector: raises <see cref="CallStarted"/> when a configured comms app is holding an
/// active capture session on the microphone (it is on a call), and <see cref="CallEnded"/> once it releases the mic.
///
/// How it works: it polls the active capture sessions on every active capture device and asks the allowlist
/// which session-owning processes are comms apps. A session counts when it is
/// <see cref="AudioSessionState.AudioSessionStateActive"/>. Browsers additionally need a foreground window title
/// that looks like a call, and apps in <see cref="HoldsTheMicOutsideCalls"/> need a window of their call in front.
///
/// Debounce (fails toward quiet): an allowed process must be seen holding an active capture session
/// continuously for the sensitivity's start debounce before we say a call started - a single poll without it
/// resets the timer. The call ends on the first poll in which no comms app holds the mic.
///
/// Like <see cref="MicrophoneFinder"/> it reports only the <i>presence</i> of a claimant; it never reads what
/// the mic is doing.
/// </summary>
public sealed class CallAutoDetect : IDisposable
{
    /// <summary>
    /// Comms apps that keep an active capture session open outside calls too. A session of theirs only counts
    /// while a window of their call is in front (see <see cref="IsItsCallInFront"/>).
    /// <list type="bullet">
    /// <item><c>CiscoCollabHost</c> - Webex's out-of-process collab host.</item>
    /// </list>
    /// </summary>
    public static IReadOnlySet<string> HoldsTheMicOutsideCalls { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "CiscoCollabHost",
        };

    /// <summary>The detector to trust for "is this app on a call". Null = the built-in defaults.</summary>
    public CallDetectorAllowlist? Allowlist { get; }

    /// <summary>
    /// Fires when a call is detected to have started. Fires once per call (not repeatedly while it
    /// stays active). See <see cref="CallAutoDetectEventArgs"/> for what the event carries.
    /// </summary>
    public event EventHandler<CallAutoDetectEventArgs>? CallStarted;

    /// <summary>Fires when the call's comms app releases the microphone (the call has ended).</summary>
    public event EventHandler? CallEnded;

    /// <summary>
    /// Fires when a process that was on a <i>declined</i> call releases the mic. Carries the
    /// declined process name (<see cref="CallAutoDetectEventArgs.ProcessName"/>); the host can use it to
    /// prompt again for a later call in the same process.
    /// </summary>
    public event EventHandler<CallAutoDetectEventArgs>? DeclinedCallReleased;

    /// <summary>
    /// Process names the user declined (chose "Not now") for the current call. While one is on a declined
    /// call, the poll ignores it as a candidate so the prompt doesn't re-fire every poll. Cleared only
    /// when that same process releases the microphone.
    ///
    /// Guarded by its own lock: it is written from the poll thread (<see cref="FindActiveCommsCaptureProcess"/>) and
    /// from the caller's thread (<see cref="DeclineCurrentCall"/>).
    /// </summary>
    private readonly HashSet<string> _declined = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// How long an allowed process must hold the mic before a call start is believed.
    /// Defaults to <see cref="CallAutoDetectSensitivity.Balanced"/>.
    /// </summary>
    public CallAutoDetectSensitivity Sensitivity { get; set; } = CallAutoDetectSensitivity.Balanced;

    /// <summary>
    /// pollIntervalMs sets both the delay between ticks and how many ticks pass between status
    /// lines; at 2000 ms that line appears every 30 ticks.
    /// </summary>
    public CallAutoDetect(CallDetectorAllowlist? allowlist = null, int pollIntervalMs = 2000)
    {
        Allowlist = allowlist;
        _pollIntervalMs = pollIntervalMs;
    }

    /// <summary>Starts the background poll. Idempotent - calling it again while running is a no-op.</summary>
    public void Start()
    {
        if (_disposed) throw new ObjectDisposedException(nameof(CallAutoDetect));
        // Both fields are read once into locals, so the checks below work on one consistent pair
        // even if StopAsync clears the fields meanwhile.
        Task? runner = _runnerTask; CancellationTokenSource? cts = _cts;
        // Running means a live task whose token is not cancelled; a task still finishing after a
        // cancel falls through to the queued path below.
        if (runner != null && !runner.IsCompleted && cts is { IsCancellationRequested: false })
        {
            Report("Start ignored - already running");
            return;
        }
        // The new source is published before the loop exists, so a StopAsync issued right after
        // this Start cancels the new loop rather than only the old one.
        var loopCts = new CancellationTokenSource(); _cts = loopCts;
        if (runner != null && !runner.IsCompleted)
        {
            // A stop is in flight; queue this loop behind it instead of running two loops at once.
            Report("Start queued behind the stopping poll loop");
            // Unwrap makes _runnerTask the new loop's own task instead of the continuation's, so
            // IsRunning and StopAsync follow the loop itself, and the loop begins only after the
            // old one has exited.
            _runnerTask = runner.ContinueWith(_ => PollLoopAsync(loopCts.Token), TaskScheduler.Default).Unwrap();
        }
        else _runnerTask = Task.Run(() => PollLoopAsync(loopCts.Token));
    }

    /// <summary>
    /// Forgets the call currently being tracked (and any pending candidate), so the detector can pick it up again.
    /// </summary>
    public void ForgetCurrentCall()
    {
        if (_currentCallProcess == null) return;
        Report($"re-arm: forgetting in-progress call '{_currentCallProcess}'");
        // Clearing the tracked name without raising CallEnded means the next poll that still sees
        // the app starts a fresh debounce and, after it, a fresh CallStarted.
        _currentCallProcess = null; _candidateSince = null; _candidateName = null;
    }

    /// <summary>
    /// The user chose "Not now": remember this call as declined so the poll
    /// doesn't raise <see cref="CallStarted"/> again for the same capture session. The declined
    /// process is forgotten - and so eligible to prompt again - once it releases the microphone (see
    /// <see cref="DeclinedCallReleased"/>). Has no effect if no call was active.
    /// Returns true if a call was declined.
    /// </summary>
    public bool DeclineCurrentCall()
    {
        // Copied into a local so the null check and the Add below act on the same value even if
        // the poll thread changes the field in between.
        string? declined = _currentCallProcess;
        if (declined == null) return false;
        lock (_declined) _declined.Add(declined);
        Report($"declined: '{declined}' will not be offered again until it releases the mic");
        // The tracked name is cleared and the process is now declined, so the picker skips it. If
        // no other app qualifies, the next poll finds no candidate and nothing tracked, so a
        // declined call raises no CallEnded. DeclinedCallReleased is raised later instead.
        _currentCallProcess = null;
        _candidateSince = null;
        _candidateName = null;
        return true;
    }

    /// <summary>
    /// Returns true if this process must NOT be treated as a call candidate right now (for example: a recording
    /// is already running). Null means "never suppress"; a throw is treated as not suppressed.
    /// </summary>
    public Func<string, bool>? IsSuppressed { get; set; }

    /// <summary>
    /// App-global suppression, checked once per poll: while it returns true no process is treated as capturing.
    /// </summary>
    public Func<bool>? IsSuppressedRuntime { get; set; }

    /// <summary>
    /// Also true while a queued loop waits behind a stopping one, because _runnerTask is then the
    /// unwrapped task of the pending loop.
    /// </summary>
    public bool IsRunning => _runnerTask is { IsCompleted: false };

    /// <summary>
    /// Stops the poll loop and awaits its exit. The task and cancellation source are cleared only if
    /// they are still this instance's (guard against an overlapping Stop/Start that re-created them).
    /// </summary>
    public async Task StopAsync()
    {
        CancellationTokenSource? cts = _cts;
        Task? task = _runnerTask;
        // No source means nothing was started or an earlier stop already cleared it, so there is
        // no loop to wait for.
        if (cts == null) return;
        try { cts.Cancel(); } catch { /* ignore */ }
        // The loop normally returns after its cancelled delay breaks it out, so this await ends
        // quietly; a cancellation exception is swallowed as the expected end, while other
        // exceptions reach the caller. The rest runs on any thread, so Dispose blocking a thread
        // with a synchronization context does not wait on itself.
        try { if (task != null) await task.ConfigureAwait(false); } catch (OperationCanceledException) { /* expected */ }
        // If Start ran during the await it installed a new source and task; comparing references
        // keeps those intact instead of nulling the fresh loop's handles.
        if (ReferenceEquals(_cts, cts)) _cts = null;
        if (ReferenceEquals(_runnerTask, task)) _runnerTask = null;
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        // Blocks the calling thread until the loop exits, which can take the rest of the poll in
        // progress because only the delay is cancellable.
        try { StopAsync().GetAwaiter().GetResult(); } catch { /* shutting down */ }
    }

    // --- private ---
    private readonly int _pollIntervalMs;
    private CancellationTokenSource? _cts;
    private Task? _runnerTask;

    private string? _currentCallProcess;   // non-null <=> a call the detector flagged is in progress

    /// <summary>
    /// The process id and display name of the last chosen candidate, carried into the <see cref="CallStarted"/> event.
    /// </summary>
    private int _candidatePid;
    private string? _candidateDisplayName;

    /// <summary>
    /// Last skip-summary logged, so the same (unchanging) skip/suppress state isn't re-logged every poll.
    /// </summary>
    private string? _lastSkipSummary;

    /// <summary>
    /// Informational diagnostic line (a process skipped, a call started/ended). Fail-safe, so a throwing
    /// handler cannot kill the poll thread.
    /// </summary>
    private void Report(string message)
    {
        try { Diagnostic?.Invoke(message); } catch { }
    }

    private bool _disposed;

    /// <summary>Receives the detector's diagnostic lines.</summary>
    public Action<string>? Diagnostic { get; set; }

    private async Task PollLoopAsync(CancellationToken ct)
    {
        // Sensitivity is read again on every tick, so changing it while running takes effect at
        // the next debounce check.
        Report($"poll loop started (every {_pollIntervalMs} ms, debounce {Sensitivity.StartDebounceSeconds():0.0}s, sensitivity {Sensitivity})");
        int tick = 0;
        // Counts back-to-back failing polls, so the catch below logs the first failure and then
        // every 30th.
        int consecutiveFailures = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                tick++;
                bool suppressed = false;
                // A null or throwing runtime check counts as not suppressed.
                try { suppressed = IsSuppressedRuntime?.Invoke() ?? false; } catch { /* treat as not suppressed */ }
                // While suppressed no search runs and active stays null: a pending candidate
                // resets, a tracked call ends with CallEnded, and declined processes are not
                // checked for release until suppression lifts.
                string? active = suppressed ? null : FindActiveCommsCaptureProcess(); // processName or null
                // Reached only when the search did not throw, so a single good poll resets the
                // failure count.
                consecutiveFailures = 0;
                string? tracked = _currentCallProcess;

                // With the default 2000 ms interval the divisor is 30, so ticks 1, 31, 61 and so
                // on log: roughly one line a minute, starting with the first poll.
                if (tick % Math.Max(1, 60000 / _pollIntervalMs) == 1) // ~once a minute
                    Report(suppressed ? "watching (SUPPRESSED by host - setup wizard visible?)" : "watching - comms app on the mic: " + (active ?? "none") + (tracked == null ? "" : $", tracking '{tracked}'"));

                // Only an untracked state starts or advances the debounce; while a call is
                // tracked, a non-null active (the tracked app, or another allowed app once it has
                // left) keeps the call open and nothing fires.
                if (active != null && tracked == null)
                {
                    // New candidate app: (re)arm the start debounce. Require a *consecutive* sighting -
                    // a momentary session that comes and goes resets the timer so it never fires.
                    if (_candidateSince != null && !string.Equals(_candidateName, active, StringComparison.OrdinalIgnoreCase))
                        { Report($"candidate changed '{_candidateName}' -> '{active}' - restarting debounce"); _candidateSince = null; }

                    // Read once: DeclineCurrentCall or ForgetCurrentCall may clear the field meanwhile.
                    DateTime? since = _candidateSince;
                    if (since == null)
                    {
                        _candidateSince = DateTime.UtcNow;
                        _candidateName = active;
                        Report($"candidate '{active}' (pid {_candidatePid}) - starting {Sensitivity.StartDebounceSeconds():0.0}s debounce");
                    }
                    else if ((DateTime.UtcNow - since.Value).TotalSeconds >= Sensitivity.StartDebounceSeconds())
                    {
                        // Example with the default 2000 ms poll and Balanced 1.5 s: the first
                        // sighting sets the start time and the next tick sees about 2 s elapsed
                        // and confirms. Strict's 2.5 s needs a third consecutive sighting, about 4
                        // s in.
                        _currentCallProcess = active;
                        _candidateSince = null;
                        _candidateName = null;
                        Report($"CALL STARTED '{active}' (pid {_candidatePid}, shown as '{_candidateDisplayName ?? active}') - raising the prompt");
                        // The pid and display name are those FindActiveCommsCaptureProcess stored
                        // during this same tick.
                        CallStarted?.Invoke(this, new CallAutoDetectEventArgs(active, _candidatePid, _candidateDisplayName));
                    }
                }
                else
                {
                    // No comms capture this poll. Reset a not-yet-confirmed candidate's start timer
                    // (so a conferencing app that opens/closes a session constantly can't time out into
                    // a false prompt - it has to hold the mic continuously for the full debounce window)...
                    if (active == null && _candidateSince != null)
                    {
                        Report("candidate went away before the debounce elapsed");
                        _candidateSince = null;
                        _candidateName = null;
                    }

                    // ...and treat "no comms app on the mic" as the end of a confirmed call.
                    if (active == null && tracked != null)
                    {
                        // There is no end debounce: the first poll in which no session qualifies
                        // ends the call.
                        _currentCallProcess = null;
                        Report($"CALL ENDED '{tracked}' (mic released)");
                        CallEnded?.Invoke(this, EventArgs.Empty);
                    }
                }
            }
            catch (Exception ex)
            {
                // Swallow individual poll failures so the background loop never dies - but count
                // them, and report the first one and then every 30th (~60 s at the default poll).
                if (++consecutiveFailures == 1 || consecutiveFailures % 30 == 0)
                    Report($"poll FAILED (x{consecutiveFailures}): {ex.GetType().Name}: {ex.Message}");
            }

            // The cancellable delay is how StopAsync's Cancel reaches the loop; its
            // OperationCanceledException breaks out, so the task completes normally rather than as
            // cancelled.
            try { await Task.Delay(_pollIntervalMs, ct); }
            catch (OperationCanceledException) { break; }
        }
        Report("poll loop stopped");
    }

    private string? _candidateName;
    private DateTime? _candidateSince;

    // --- Foreground-window title (the browser-ownership signal) ---

    private static class NativeMethods
    {
        /// <summary>
        /// Flag for GetAncestor that walks up to the root owner window.
        /// </summary>
        public const uint GA_ROOTOWNER = 3;
        [DllImport("user32.dll", EntryPoint = "GetForegroundWindow")] public static extern IntPtr GetForegroundWindow();
        [DllImport("user32.dll", EntryPoint = "GetAncestor")] public static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);
        [DllImport("user32.dll", EntryPoint = "GetWindowThreadProcessId")] public static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);
        [DllImport("user32.dll", EntryPoint = "GetWindowTextW", CharSet = CharSet.Unicode)] public static extern int GetWindowTextW(IntPtr hwnd, [Out] char[] text, int maxCount);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern int GetWindowTextLength(IntPtr hWnd);
        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)] public static extern int GetWindowText(IntPtr hWnd, StringBuilder lpString, int nMaxCount);
    }

    /// <summary>
    /// The foreground window's title, or <c>null</c> when there is no foreground window (or it is untitled).
    /// </summary>
    private static string? GetForegroundWindowTitle()
    {
        IntPtr hwnd = NativeMethods.GetForegroundWindow();
        if (hwnd == IntPtr.Zero) return null;
        int length = NativeMethods.GetWindowTextLength(hwnd);
        // A length of zero covers both an untitled window and a failed read; either way the answer
        // is null.
        if (length <= 0) return null;
        // One extra slot for the terminating null character, so a title of exactly length
        // characters is not cut short.
        var buffer = new StringBuilder(length + 1);
        NativeMethods.GetWindowText(hwnd, buffer, buffer.Capacity);
        return buffer.ToString();
    }

    /// <summary>
    /// True when the foreground window's title looks like a call in progress, and reports which conference site
    /// it names - the built-in set when <see cref="Allowlist"/> is null, otherwise the allowlist's.
    /// </summary>
    private bool ForegroundWindowLooksLikeCall(out string? displayName)
        => TitleLooksLikeCall(GetForegroundWindowTitle(), Allowlist, out displayName);

    /// <summary>
    /// The title test itself: whether <paramref name="title"/> looks like a call, and the site it names, if any.
    /// </summary>
    public static bool TitleLooksLikeCall(string? title, CallDetectorAllowlist? allowlist, out string? displayName)
    {
        // A null or empty title never looks like a call, whichever allowlist is set.
        displayName = null;
        if (string.IsNullOrEmpty(title)) return false;
        // Non-null means the allowlist decides; only null falls back to the built-in set.
        if (allowlist != null)
        {
            displayName = allowlist.SiteDisplayNameFor(title);
            // A named site is enough on its own; otherwise the allowlist's general title test
            // decides.
            return displayName != null || allowlist.TitleLooksLikeCall(title);
        }
        displayName = CallDetectorAllowlist.BuiltInSiteDisplayNameFor(title);
        return displayName != null || CallDetectorAllowlist.BuiltInTitleLooksLikeCall(title);
    }

    private bool IsAllowedProcess(string procName)
        => Allowlist == null
            ? CallDetectorAllowlist.BuiltInIsProcessAllowed(procName)
            : Allowlist.IsProcessAllowed(procName);

    /// <summary>
    /// Browser membership always comes from the static list, whatever allowlist is configured.
    /// </summary>
    private static bool IsBrowser(string procName) => CallDetectorAllowlist.BrowserProcessNames.Contains(procName);

    /// <summary>
    /// Whether the foreground window belongs to the same app as <paramref name="processName"/> and carries a title
    /// that is not one of that app's known non-meeting titles. An empty title is never its call.
    /// </summary>
    public static bool IsItsCallInFront(string processName, string? foregroundProcessName, string? foregroundTitle)
    {
        // The app check comes first, so titles are only inspected for the app's own windows.
        if (!CallWindowFinder.IsSameApp(foregroundProcessName, processName)) return false;
        // Trimmed before both the empty check and the non-meeting comparison, so padding around a
        // title makes no difference.
        string title = foregroundTitle?.Trim() ?? "";
        if (title.Length == 0) return false;
        var helper = CallWindowFinder.HelperFor(processName);
        // The match is on the whole title, ignoring case; a title that merely contains a
        // non-meeting title still counts as its call.
        if (helper?.NotMeetingTitles is { } notMeeting && notMeeting.Contains(title, StringComparer.OrdinalIgnoreCase))
            return false;
        return true;
    }

    /// <summary>
    /// Whether the OS foreground window (resolved to its root owner) is a call window of <paramref name="processName"/>.
    /// Any failure reads as "not its call".
    /// </summary>
    private static bool ForegroundIsItsCall(string processName)
    {
        try
        {
            IntPtr hwnd = NativeMethods.GetForegroundWindow();
            if (hwnd == IntPtr.Zero) return false;

            // The root owner maps a dialog or owned popup in front to its owning top-level window,
            // so the process and title below belong to that window.
            IntPtr topLevel = NativeMethods.GetAncestor(hwnd, NativeMethods.GA_ROOTOWNER);
            // When GetAncestor returns zero, the original foreground window is kept.
            if (topLevel != IntPtr.Zero) hwnd = topLevel;
            NativeMethods.GetWindowThreadProcessId(hwnd, out uint pid);
            // A zero process id means no owning process was found for the window.
            if (pid == 0) return false;

            string foregroundProcess;
            try { using var process = Process.GetProcessById((int)pid); foregroundProcess = process.ProcessName; }
            // The window's process went away between the two calls: that is "not its call".
            catch { return false; }

            // Titles are read into a fixed 1024-character buffer; a longer title is truncated.
            var title = new char[1024];
            int length = NativeMethods.GetWindowTextW(hwnd, title, title.Length);
            // Math.Min keeps the string inside the buffer whatever length the call reports.
            string foregroundTitle = length <= 0 ? "" : new string(title, 0, Math.Min(length, title.Length));
            return IsItsCallInFront(processName, foregroundProcess, foregroundTitle);
        }
        catch { return false; }
    }

    /// <summary>
    /// Returns the <i>name</i> of the running process that currently has an active microphone capture
    /// session and qualifies as a call, or null if none does. Only the name is carried forward - never the audio.
    /// </summary>
    private string? FindActiveCommsCaptureProcess()
    {
        // The nullable caches the title test for this poll: null means it has not been asked yet.
        bool? browserLooksLikeCall = null;
        string? browserDisplayName = null;
        // A per-poll cache of the front-window check, keyed by process name, so several sessions
        // of one app cost a single lookup.
        var callInFront = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);
        var sessions = CollectAllowedSessions();

        // Forget declined processes that no longer hold any capture session, so their next call prompts again.
        List<string>? released = null;
        // Release is judged against every allowed session before any filtering, so a declined
        // process that still holds the mic on any capture device stays declined.
        lock (_declined)
        {
            if (_declined.Count > 0)
            {
                // Example: declined holds {A} and this poll's sessions all belong to B, so A is
                // removed and DeclinedCallReleased fires for A.
                released = _declined.Where(name => !sessions.Any(s => string.Equals(s.ProcessName, name, StringComparison.OrdinalIgnoreCase))).ToList();
                foreach (string p in released) _declined.Remove(p);
            }
        }
        // Events are raised after the lock is released, so handlers never run while the declined
        // set is held.
        if (released != null)
            foreach (string p in released)
            {
                Report($"declined '{p}' released the mic - eligible again on its next call");
                // The payload carries only the name, so its ProcessId is 0.
                DeclinedCallReleased?.Invoke(this, new CallAutoDetectEventArgs(p));
            }

        // Read the foreground title at most once per poll, and only when a browser candidate needs it.
        bool BrowserLooksLikeCall()
        {
            // Evaluated lazily: the foreground title is read only if a browser session reaches the
            // picker's browser check, and browserDisplayName is filled as a side effect.
            if (!browserLooksLikeCall.HasValue)
                browserLooksLikeCall = ForegroundWindowLooksLikeCall(out browserDisplayName);
            return browserLooksLikeCall.Value;
        }

        bool ForegroundForProtectedSession(string name)
        {
            if (!callInFront.TryGetValue(name, out bool frontMatches))
                callInFront[name] = frontMatches = ForegroundIsItsCall(name);
            return frontMatches;
        }

        string[] declined;
        // A snapshot taken under the lock, so the picker iterates a stable array while
        // DeclineCurrentCall may add to the set.
        lock (_declined) declined = _declined.ToArray();

        var skipped = new List<string>();
        // The tracked process's session is returned first whenever it still exists, bypassing the
        // declined, suppression, browser and front-window checks; otherwise the first session that
        // passes all of them wins.
        CaptureSessionInfo? candidate = CallCandidatePicker.Pick(sessions, _currentCallProcess, declined, IsSuppressed,
            BrowserLooksLikeCall, skipped, ForegroundForProtectedSession);

        string? summary = skipped.Count == 0 ? null : string.Join("; ", skipped);
        // Skips are logged only when the joined summary differs from the last poll's. Going from
        // skips to none resets the memory silently, so the same skips coming back later are logged
        // again.
        if (!string.Equals(summary, _lastSkipSummary, StringComparison.Ordinal))
        {
            _lastSkipSummary = summary;
            if (summary != null) Report(summary);
        }
        if (candidate == null) return null;
        CaptureSessionInfo chosen = candidate.Value;

        // browserDisplayName is set only if the browser title test ran this poll; non-browsers
        // take the allowlist's app name, and with no allowlist there is none.
        string? displayName = chosen.IsBrowser ? browserDisplayName : Allowlist?.AppDisplayNameFor(chosen.ProcessName);
        // The pid is updated for every chosen candidate, tracked or not.
        _candidatePid = chosen.ProcessId;
        // While a call is tracked, a null name leaves the stored one in place; this covers a
        // tracked browser call that the picker continued without running the title test.
        if (displayName != null || _currentCallProcess == null) _candidateDisplayName = displayName;
        return chosen.ProcessName;
    }

    /// <summary>
    /// Devices whose session walk failed. A device that fails to enumerate is logged <b>once</b> and then skipped
    /// until it succeeds again.
    /// </summary>
    private readonly HashSet<string> _reportedDeviceFailures = new(StringComparer.Ordinal);

    /// <summary>
    /// Every active session of an allowed process, across every active capture device right now. An endpoint's
    /// <i>name</i> comes from its own property store, which is not guaranteed to be readable even when walking that
    /// same endpoint is - so the label falls back to the endpoint ID rather than skipping the device.
    /// </summary>
    private List<CaptureSessionInfo> CollectAllowedSessions()
    {
        var result = new List<CaptureSessionInfo>();
        // A fresh enumerator for each poll; the using disposes it once the walk ends.
        using var enumerator = new MMDeviceEnumerator();
        foreach (MMDevice device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
        {
            // "?" remains the label only if reading the ID fallback also threw.
            string label = "?";
            try
            {
                try { label = device.FriendlyName; }
                catch { label = device.ID; }

                SessionCollection? deviceSessions = device.AudioSessionManager?.Sessions;
                // A device without a session manager contributes nothing and is skipped without
                // being logged as a failure.
                if (deviceSessions == null) continue;
                for (int i = 0; i < deviceSessions.Count; i++)
                {
                    AudioSessionControl session = deviceSessions[i];
                    // Only sessions in the active state count; every other state is skipped.
                    if (session.State != AudioSessionState.AudioSessionStateActive) continue;
                    int pid = (int)session.GetProcessID;
                    // A session reporting no owning process id cannot be named, so it is skipped.
                    if (pid <= 0) continue;

                    string? procName = null;
                    // The process can exit between the walk and this lookup; its session is then
                    // dropped for this poll.
                    try { using var process = Process.GetProcessById(pid); procName = process.ProcessName; }
                    catch { /* the process exited */ }

                    if (procName != null && IsAllowedProcess(procName))
                        result.Add(new CaptureSessionInfo(procName, pid, IsBrowser(procName), HoldsTheMicOutsideCalls.Contains(procName)));
                }
                // A successful walk clears the device's failure mark, so a later failure of that
                // device is logged again.
                _reportedDeviceFailures.Remove(label);
            }
            catch (Exception ex)
            {
                // Add returns false for a label that is already marked, which keeps repeated
                // failures of one device to a single log line.
                if (_reportedDeviceFailures.Add(label))
                    Report($"skipping capture device '{label}' - session walk threw {ex.GetType().Name}: {ex.Message} (other devices are still checked)");
            }
            finally
            {
                // Each MMDevice is disposed whether its walk succeeded or threw.
                try { device.Dispose(); } catch { }
            }
        }
        return result;
    }
}
