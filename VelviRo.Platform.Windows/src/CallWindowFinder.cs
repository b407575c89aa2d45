/*
 * Locates the top-level window showing a call for a given process id. Find snapshots processes
 * with Toolhelp and adds start times and session ids only for the processes the tree walks use. It
 * then lists windows owned by the relevant processes and passes everything to Pick, which works
 * purely on the supplied lists. RootOf climbs to the oldest same-image ancestor and FamilyOf
 * gathers its same-image descendants. A helper process is mapped to its main app through up to
 * three parents, or else through same-session processes. Browsers prefer a docked window with a
 * call-like title; other apps take a meeting-class window or the session's own window.
 */
using System.Runtime.InteropServices;
using VelviRo.Core.Models;

namespace VelviRo.Platform.Windows;

public static class CallWindowFinder
{
	/// <summary>
	/// Keys are helper image names without ".exe", matched case-insensitively; each entry also
	/// names the main app whose windows show the meeting. The CiscoCollabHost class list is
	/// generated: 16 minors × 16 patches × 2 styles × 2 surfaces gives 1024 names, e.g. minor 2,
	/// patch 5, style "", surface "OwnDC" gives "Qt625QWindowOwnDCIcon".
	/// </summary>
	public static IReadOnlyDictionary<string, CallHelperApp> HelperApps { get; } = new Dictionary<string, CallHelperApp>(StringComparer.OrdinalIgnoreCase)
	{
		["CptHost"] = new CallHelperApp(
			"CptHost", "Zoom",
			["ConfMultiTabContentWndClass", "ZPContentViewWndClass"],
			["Zoom Workplace", "Zoom"]),
		["webexmta"] = new CallHelperApp(
			"webexmta", "atmgr",
			["wcl_manager1"],
			[]),
		["CiscoCollabHost"] = new CallHelperApp(
			"CiscoCollabHost", "CiscoCollabHost",
			[.. from minor in Enumerable.Range(0, 16)
				from patch in Enumerable.Range(0, 16)
				from style in new[] { "", "DropShadow" }
				from surface in new[] { "", "OwnDC" }
				select $"Qt6{minor}{patch}QWindow{style}{surface}Icon"],
			["Webex"])
	};

	/// <summary>
	/// Looks up by helper key after AppName trims and drops ".exe", so "cpthost.EXE" finds the Zoom
	/// entry; blank names give null.
	/// </summary>
	public static CallHelperApp? HelperFor(string imageName)
	{
		var n = AppName(imageName);
		return n != null && HelperApps.TryGetValue(n, out var h) ? h : null;
	}

	/// <summary>
	/// Reverse lookup by main app rather than helper key, so a session in "Zoom.exe" gets the rule
	/// stored under CptHost and can be checked for meeting windows directly.
	/// </summary>
	public static CallHelperApp? MeetingRuleFor(string imageName)
	{
		var name = AppName(imageName);
		return name == null ? null : HelperApps.Values.FirstOrDefault(h => string.Equals(h.App, name, StringComparison.OrdinalIgnoreCase));
	}

	public static bool IsBrowserImage(string imageName) =>
		!string.IsNullOrEmpty(imageName) && CallDetectorAllowlist.BrowserProcessNames.Contains(Path.GetFileNameWithoutExtension(imageName));

	/// <summary>
	/// Unknown images come back lower-cased without extension, e.g. "MyBrowser.exe" gives
	/// "mybrowser"; null or empty gives "the browser".
	/// </summary>
	public static string BrowserName(string imageName) =>
		Path.GetFileNameWithoutExtension(imageName ?? string.Empty).ToLowerInvariant() switch
		{
			"msedge" => "Edge", "chrome" => "Chrome", "firefox" => "Firefox", "brave" => "Brave",
			"opera" => "Opera", "vivaldi" => "Vivaldi", "arc" => "Arc", "" => "the browser",
			var other => other,
		};

	/// <summary>
	/// Blank on either side is never the same app; otherwise " Zoom.exe" and "zoom" compare equal
	/// after AppName.
	/// </summary>
	public static bool IsSameApp(string imageName, string processName)
	{
		if (string.IsNullOrWhiteSpace(imageName) || string.IsNullOrWhiteSpace(processName)) return false;
		return string.Equals(AppName(imageName), AppName(processName), StringComparison.OrdinalIgnoreCase);
	}

	/// <summary>
	/// Only one trailing ".exe" is removed, in any case: "Teams.EXE" gives "Teams", "a.exe.exe"
	/// gives "a.exe".
	/// </summary>
	public static string? AppName(string name)
	{
		if (string.IsNullOrWhiteSpace(name)) return null;
		var n = name.Trim();
		return n.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) ? n[..^4] : n;
	}

	/// <summary>
	/// Returns null when the session pid is not in the list, when it does not match expectedApp, or
	/// when no window qualifies. Helper images go to PickForHelper; every other image is ranked
	/// within its own same-image process family.
	/// </summary>
	public static CallWindowPick? Pick(
		IReadOnlyList<ProcessEntry> processes,
		IReadOnlyList<TopLevelWindow> windows,
		int sessionPid,
		IntPtr foreground,
		Func<string, bool>? titleLooksLikeCall,
		string? expectedApp = null)
	{
		ArgumentNullException.ThrowIfNull(processes);
		ArgumentNullException.ThrowIfNull(windows);

		var byPid = Index(processes);
		if (!byPid.TryGetValue(sessionPid, out var session)) return null;
		if (expectedApp != null && !IsSameApp(session.ImageName, expectedApp)) return null;

		// A non-browser helper owns no meeting window itself, so the search moves to the main
		// app's processes.
		if (HelperFor(session.ImageName) is { } helper && !IsBrowserImage(session.ImageName))
			return PickForHelper(byPid, processes, windows, session, helper, foreground);

		var root = RootOf(byPid, session);
		var family = FamilyOf(processes, root);

		// A main app with a rule first gets a meeting-class window. If none is found, the rule
		// still removes windows it marks as never the meeting from the general ranking below.
		var rule = MeetingRuleFor(session.ImageName);
		if (rule != null)
		{
			var meeting = MeetingWindow(windows, family, rule, foreground);
			if (meeting != null)
				return new(meeting, CallWindowReason.CallApp, session.ImageName, root.Pid);
		}

		// Candidates must be visible, uncloaked, unowned and titled. They rank non-minimized
		// first, then the foreground window, then lower ZOrder, which means earlier in
		// EnumWindows. Floating windows stay in the list; only the browser branch drops them.
		var ordered = windows
			.Where(w => family.Contains(w.Pid)
				&& w.Visible && !w.Cloaked && !w.Owned
				&& !string.IsNullOrWhiteSpace(w.Title)
				&& (rule == null || !rule.IsNeverTheMeeting(w)))
			.OrderBy(w => w.Minimized)
			.ThenBy(w => w.Handle == foreground && foreground != IntPtr.Zero ? 0 : 1)
			.ThenBy(w => w.ZOrder)
			.ToList();

		if (ordered.Count == 0) return null;

		if (IsBrowserImage(session.ImageName))
		{
			// OrderBy is stable, so docked windows move ahead of floating ones without changing
			// their relative ranking.
			var docked = ordered.OrderBy(w => w.Floating).ToList();
			if (titleLooksLikeCall != null)
				foreach (var w in docked)
					if (!w.Floating && Matches(titleLooksLikeCall, w.Title))
						return new(w, CallWindowReason.TitleMatch, session.ImageName, root.Pid);

			var top = docked[0];
			// The first entry is floating only when every candidate is floating, and a browser
			// pick never returns one.
			if (top.Floating) return null;
			// Foreground counts only if the window is actually the foreground window and not
			// minimized; otherwise it is reported as the best docked window.
			var reason = top.Handle == foreground && foreground != IntPtr.Zero && !top.Minimized
				? CallWindowReason.BestWindowForeground
				: CallWindowReason.BestWindowDocked;
			return new(top, reason, session.ImageName, root.Pid);
		}

		// Outside browsers, the session process's own window wins over the rest of its family,
		// even when another family window ranks higher.
		var pick = ordered.FirstOrDefault(w => w.Pid == sessionPid) ?? ordered[0];
		return new(pick, CallWindowReason.CallApp, session.ImageName, root.Pid);
	}

	/// <summary>
	/// Reports the root whose family owns the meeting window, plus the helper image and how the
	/// helper was linked to it. Returns null if no meeting window is found, even when main-app
	/// processes exist.
	/// </summary>
	private static CallWindowPick? PickForHelper(
		Dictionary<int, ProcessEntry> byPid,
		IReadOnlyList<ProcessEntry> processes,
		IReadOnlyList<TopLevelWindow> windows,
		ProcessEntry session, CallHelperApp helper, IntPtr foreground)
	{
		var roots = HelperAppRoots(byPid, processes, session, helper, out var link);
		var families = roots.Select(r => (root: r, family: FamilyOf(processes, r))).ToList();
		var owners = new HashSet<int>(families.SelectMany(f => f.family));

		var meeting = MeetingWindow(windows, owners, helper, foreground);
		if (meeting == null) return null;

		// First cannot throw, because meeting.Pid came from owners, the union of these same
		// families.
		var owning = families.First(f => f.family.Contains(meeting.Pid));
		return new(meeting, CallWindowReason.HelperApp, owning.root.ImageName, owning.root.Pid,
			session.ImageName, link);
	}

	/// <summary>
	/// Shared by HelperAppRoots and WithWalkFacts, so every ancestor the walk inspects has already
	/// been given a start time.
	/// </summary>
	public const int HelperParentLevels = 3;

	/// <summary>
	/// Climbs at most three parents, stopping on a missing parent, a loop, or a parent that started
	/// after its child. The first ancestor of the main app gives a Parent link and its root.
	/// Otherwise it returns the roots of every other main-app process in the helper's session,
	/// deduplicated and sorted by pid, linked as SameSession. An unknown session (below zero) gives
	/// no roots.
	/// </summary>
	private static List<ProcessEntry> HelperAppRoots(
		Dictionary<int, ProcessEntry> byPid,
		IReadOnlyList<ProcessEntry> processes,
		ProcessEntry helperProcess, CallHelperApp helper, out CallHelperLink link)
	{
		var pulledBy = helperProcess;
		var seen = new HashSet<int> { pulledBy.Pid };
		for (var i = 0; i < HelperParentLevels; i++)
		{
			if (pulledBy.ParentPid <= 0 || !byPid.TryGetValue(pulledBy.ParentPid, out var parent)
				|| !seen.Add(parent.Pid) || !StartedNoLater(parent, pulledBy)) break;
			if (IsSameApp(parent.ImageName, helper.App))
			{
				link = CallHelperLink.Parent;
				return [RootOf(byPid, parent)];
			}
			pulledBy = parent;
		}

		link = CallHelperLink.None;
		if (helperProcess.SessionId < 0) return [];
		var fallback = processes
			.Where(p => p.Pid != helperProcess.Pid && p.SessionId == helperProcess.SessionId
				&& IsSameApp(p.ImageName, helper.App))
			.Select(p => RootOf(byPid, p))
			.GroupBy(p => p.Pid)
			.Select(g => g.First())
			.OrderBy(p => p.Pid)
			.ToList();
		if (fallback.Count > 0) link = CallHelperLink.SameSession;
		return fallback;
	}

	/// <summary>
	/// Owned windows are allowed here but rank after unowned ones. Floating windows and windows the
	/// rule rejects are excluded outright.
	/// </summary>
	private static TopLevelWindow? MeetingWindow(
		IReadOnlyList<TopLevelWindow> windows, IReadOnlySet<int> owners,
		CallHelperApp rule, IntPtr foreground) =>
		windows
			.Where(w => owners.Contains(w.Pid) && w.Visible && !w.Cloaked
				&& !w.Floating && rule.IsMeetingWindow(w))
			.OrderBy(w => w.Owned)
			.ThenBy(w => w.Minimized)
			.ThenBy(w => w.Handle == foreground && foreground != IntPtr.Zero ? 0 : 1)
			.ThenBy(w => w.ZOrder)
			.FirstOrDefault();

	/// <summary>
	/// Mirrors Pick's branching, so SnapshotWindows only collects windows from the processes Pick
	/// will examine; an unknown session gives an empty set.
	/// </summary>
	public static IReadOnlySet<int> WindowOwners(IReadOnlyList<ProcessEntry> processes, int sessionPid)
	{
		ArgumentNullException.ThrowIfNull(processes);
		var byPid = Index(processes);
		if (!byPid.TryGetValue(sessionPid, out var session)) return new HashSet<int>();

		if (HelperFor(session.ImageName) is { } helper && !IsBrowserImage(session.ImageName))
		{
			var owners = new HashSet<int>();
			foreach (var r in HelperAppRoots(byPid, processes, session, helper, out _))
				owners.UnionWith(FamilyOf(processes, r));
			return owners;
		}
		return FamilyOf(processes, RootOf(byPid, session));
	}

	/// <summary>
	/// Same-image family only; helper processes get no main-app lookup here.
	/// </summary>
	public static IReadOnlySet<int> Family(IReadOnlyList<ProcessEntry> processes, int sessionPid)
	{
		ArgumentNullException.ThrowIfNull(processes);
		var byPid = Index(processes);
		return byPid.TryGetValue(sessionPid, out var session)
			? FamilyOf(processes, RootOf(byPid, session))
			: new HashSet<int>();
	}

	/// <summary>
	/// The first entry for a pid wins and later duplicates are ignored.
	/// </summary>
	private static Dictionary<int, ProcessEntry> Index(IReadOnlyList<ProcessEntry> processes)
	{
		var byPid = new Dictionary<int, ProcessEntry>();
		foreach (var p in processes) byPid.TryAdd(p.Pid, p);
		return byPid;
	}

	/// <summary>
	/// Example: a chrome process 200 whose parent is chrome 100, whose parent is explorer 50,
	/// yields 100. The seen set stops pid loops, and StartedNoLater stops climbing into a reused
	/// pid.
	/// </summary>
	private static ProcessEntry RootOf(Dictionary<int, ProcessEntry> byPid, ProcessEntry start)
	{
		var current = start;
		var seen = new HashSet<int> { current.Pid };
		while (current.ParentPid > 0
			&& byPid.TryGetValue(current.ParentPid, out var parent)
			&& seen.Add(parent.Pid)
			&& SameImage(parent.ImageName, current.ImageName)
			&& StartedNoLater(parent, current))
			current = parent;
		return current;
	}

	/// <summary>
	/// Breadth-first over a parent-to-children lookup, keeping only children with the root's image.
	/// Self-parented entries are dropped so the root cannot list itself, and family.Add prevents
	/// re-queuing a pid.
	/// </summary>
	private static HashSet<int> FamilyOf(IReadOnlyList<ProcessEntry> processes, ProcessEntry root)
	{
		var family = new HashSet<int> { root.Pid };
		var children = processes
			.Where(p => p.Pid != p.ParentPid)
			.ToLookup(p => p.ParentPid);
		var pending = new Queue<ProcessEntry>();
		pending.Enqueue(root);
		while (pending.Count > 0)
		{
			var parent = pending.Dequeue();
			foreach (var child in children[parent.Pid])
				if (SameImage(child.ImageName, root.ImageName)
					&& StartedNoLater(parent, child)
					&& family.Add(child.Pid))
					pending.Enqueue(child);
		}
		return family;
	}

	/// <summary>
	/// Exstyle 0x88 (topmost plus tool window) is floating. So is 0x80, a tool window without
	/// APPWINDOW. 0x40080 is not floating unless it is also topmost.
	/// </summary>
	public static bool IsFloating(uint exStyle) =>
		(exStyle & WS_EX_TOPMOST) != 0 || ((exStyle & WS_EX_TOOLWINDOW) != 0 && (exStyle & WS_EX_APPWINDOW) == 0);

	private static bool SameImage(string a, string b) =>
		!string.IsNullOrEmpty(a) && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);

	/// <summary>
	/// Zero means the start time is unknown and passes. Only processes enriched by WithWalkFacts
	/// carry times, so other links are not checked.
	/// </summary>
	private static bool StartedNoLater(ProcessEntry parent, ProcessEntry child) =>
		parent.StartTime == 0 || child.StartTime == 0 || parent.StartTime <= child.StartTime;

	private static bool Matches(Func<string, bool> rule, string title)
	{
		try { return rule(title); }
		catch { return false; }
	}

	public static CallWindowPick? Find(int sessionPid, Func<string, bool>? titleLooksLikeCall) =>
		Find(sessionPid, titleLooksLikeCall, null, out _);

	/// <summary>
	/// sessionImage is set as soon as the pid is found, even if expectedApp then rejects it. The
	/// pid must be positive because a missing entry comes back with Pid 0 from FirstOrDefault.
	/// </summary>
	public static CallWindowPick? Find(
		int sessionPid, Func<string, bool>? titleLooksLikeCall, string? expectedApp, out string? sessionImage)
	{
		sessionImage = null;
		if (sessionPid <= 0) return null;

		var snapshot = SnapshotProcesses();
		var session = snapshot.FirstOrDefault(p => p.Pid == sessionPid);
		if (session.Pid != sessionPid) return null;
		sessionImage = session.ImageName;
		if (expectedApp != null && !IsSameApp(session.ImageName, expectedApp)) return null;

		var processes = WithWalkFacts(snapshot, session);
		var windows = SnapshotWindows(WindowOwners(processes, sessionPid));

		var foreground = GetForegroundWindow();
		// The foreground window is reduced to its root owner, so a dialog owned by a call window
		// ranks that window as foreground. The raw handle is used if no ancestor is returned.
		var top = foreground == IntPtr.Zero ? IntPtr.Zero : GetAncestor(foreground, GA_ROOTOWNER);
		return Pick(processes, windows, sessionPid, top == IntPtr.Zero ? foreground : top,
			titleLooksLikeCall, expectedApp);
	}

	/// <summary>
	/// Returns an empty list if the snapshot or the first entry fails. Entries carry only pid,
	/// parent pid and image name. The snapshot handle is closed on every path after it opens.
	/// </summary>
	private static List<ProcessEntry> SnapshotProcesses()
	{
		var list = new List<ProcessEntry>();
		var snapshot = CreateToolhelp32Snapshot(TH32CS_SNAPPROCESS, 0);
		if (snapshot == IntPtr.Zero || snapshot == INVALID_HANDLE_VALUE) return list;
		try
		{
			var entry = new PROCESSENTRY32W { dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>() };
			if (!Process32FirstW(snapshot, ref entry)) return list;
			do
			{
				list.Add(new((int)entry.th32ProcessID, (int)entry.th32ParentProcessID, entry.szExeFile ?? string.Empty));
				entry.dwSize = (uint)Marshal.SizeOf<PROCESSENTRY32W>();
			}
			while (Process32NextW(snapshot, ref entry));
		}
		finally
		{
			CloseHandle(snapshot);
		}
		return list;
	}

	private static List<ProcessEntry> WithWalkFacts(List<ProcessEntry> snapshot, ProcessEntry session) =>
		WithWalkFacts(snapshot, session, StartTimeOf, SessionOf);

	/// <summary>
	/// Limits OpenProcess calls to processes the walks touch: those with the session's image, and
	/// for helper sessions also up to three ancestors and every main-app process. Start times are
	/// added to all of these; session ids only when a helper is involved. The ancestor walk here
	/// follows pids alone, because start times are not yet known.
	/// </summary>
	public static List<ProcessEntry> WithWalkFacts(
		IReadOnlyList<ProcessEntry> snapshot, ProcessEntry session,
		Func<int, long> startTimeOf, Func<int, int> sessionOf)
	{
		ArgumentNullException.ThrowIfNull(snapshot);
		ArgumentNullException.ThrowIfNull(startTimeOf);
		ArgumentNullException.ThrowIfNull(sessionOf);

		var helper = IsBrowserImage(session.ImageName) ? null : HelperFor(session.ImageName);
		var byPid = Index(snapshot);
		var parents = new HashSet<int>();
		if (helper != null)
		{
			var cursor = session;
			for (var i = 0; i < HelperParentLevels && cursor.ParentPid > 0; i++)
			{
				if (!byPid.TryGetValue(cursor.ParentPid, out var up) || !parents.Add(up.Pid)) break;
				cursor = up;
			}
		}

		return snapshot.Select(p =>
		{
			if (!SameImage(p.ImageName, session.ImageName)
				&& !(helper != null && (parents.Contains(p.Pid) || IsSameApp(p.ImageName, helper.App))))
				return p;
			var result = p with { StartTime = startTimeOf(p.Pid) };
			return helper == null ? result : result with { SessionId = sessionOf(p.Pid) };
		}).ToList();
	}

	/// <summary>
	/// A failure gives -1, which makes HelperAppRoots skip its same-session fallback.
	/// </summary>
	private static int SessionOf(int pid) =>
		ProcessIdToSessionId((uint)pid, out var session) ? (int)session : -1;

	/// <summary>
	/// Returns the creation FILETIME, in 100-nanosecond ticks, or 0 when the process cannot be
	/// opened or queried.
	/// </summary>
	private static long StartTimeOf(int pid)
	{
		var process = OpenProcess(PROCESS_QUERY_LIMITED_INFORMATION, false, pid);
		if (process == IntPtr.Zero) return 0;
		try
		{
			return GetProcessTimes(process, out var creation, out _, out _, out _) ? creation : 0;
		}
		finally
		{
			CloseHandle(process);
		}
	}

	/// <summary>
	/// z counts every enumerated window, including skipped ones, so ZOrder values stay comparable
	/// across processes. An empty pid set skips enumeration entirely.
	/// </summary>
	private static List<TopLevelWindow> SnapshotWindows(IReadOnlySet<int> ofPids)
	{
		var list = new List<TopLevelWindow>();
		if (ofPids.Count == 0) return list;
		var z = 0;

		EnumWindowsProc cb = (hwnd, _) =>
		{
			var zOrder = z++;
			GetWindowThreadProcessId(hwnd, out var pid);
			if (!ofPids.Contains((int)pid)) return true;

			// Treated as cloaked only when the DWM call succeeds (returns 0) and reports a nonzero
			// value.
			var cloaked = DwmGetWindowAttribute(hwnd, DWMWA_CLOAKED, out var value, 4) == 0 && value != 0;
			list.Add(new(
				hwnd, (int)pid, TitleOf(hwnd), zOrder,
				IsWindowVisible(hwnd), IsIconic(hwnd), cloaked,
				GetWindow(hwnd, GW_OWNER) != IntPtr.Zero,
				IsFloating((uint)GetWindowLongW(hwnd, GWL_EXSTYLE)),
				ClassOf(hwnd)));
			return true;
		};

		EnumWindows(cb, IntPtr.Zero);
		// Keeps the callback delegate reachable until EnumWindows has returned.
		GC.KeepAlive(cb);
		return list;
	}

	private static string TitleOf(IntPtr hwnd)
	{
		// Titles longer than the 1024-char buffer are truncated; an empty title later disqualifies
		// the window from Pick's general ranking.
		var buffer = new char[TitleBufferLength];
		var length = GetWindowTextW(hwnd, buffer, buffer.Length);
		return length > 0 ? new string(buffer, 0, Math.Min(length, buffer.Length)) : string.Empty;
	}

	private static string? ClassOf(IntPtr hwnd)
	{
		// 257 holds the 256-character maximum class name plus its terminator; failure gives null.
		var buffer = new char[ClassBufferLength];
		var length = GetClassNameW(hwnd, buffer, buffer.Length);
		return length > 0 ? new string(buffer, 0, Math.Min(length, buffer.Length)) : null;
	}

	#region Win32

	private delegate bool EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

	private const uint TH32CS_SNAPPROCESS = 0x00000002;
	private const uint PROCESS_QUERY_LIMITED_INFORMATION = 0x1000;
	private const uint GW_OWNER = 4;
	private const uint GA_ROOTOWNER = 3;
	private const int DWMWA_CLOAKED = 14;
	private const int GWL_EXSTYLE = -20;
	private const uint WS_EX_TOPMOST = 0x00000008;
	private const uint WS_EX_TOOLWINDOW = 0x00000080;
	private const uint WS_EX_APPWINDOW = 0x00040000;
	private const int TitleBufferLength = 1024;
	private const int ClassBufferLength = 257;

	/// <summary>
	/// The failure value returned by CreateToolhelp32Snapshot.
	/// </summary>
	private static readonly IntPtr INVALID_HANDLE_VALUE = new(-1);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern IntPtr CreateToolhelp32Snapshot(uint flags, uint processId);

	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool Process32FirstW(IntPtr snapshot, ref PROCESSENTRY32W entry);

	[DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
	private static extern bool Process32NextW(IntPtr snapshot, ref PROCESSENTRY32W entry);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool GetProcessTimes(
		IntPtr process, out long creation, out long exit, out long kernel, out long user);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool CloseHandle(IntPtr handle);

	[DllImport("user32.dll")]
	private static extern bool EnumWindows(EnumWindowsProc proc, IntPtr lParam);

	[DllImport("user32.dll")]
	private static extern uint GetWindowThreadProcessId(IntPtr hwnd, out uint processId);

	[DllImport("user32.dll")]
	private static extern bool IsWindowVisible(IntPtr hwnd);

	[DllImport("user32.dll")]
	private static extern bool IsIconic(IntPtr hwnd);

	[DllImport("user32.dll")]
	private static extern IntPtr GetWindow(IntPtr hwnd, uint command);

	[DllImport("user32.dll")]
	private static extern IntPtr GetAncestor(IntPtr hwnd, uint flags);

	[DllImport("user32.dll")]
	private static extern int GetWindowLongW(IntPtr hwnd, int index);

	[DllImport("user32.dll")]
	private static extern IntPtr GetForegroundWindow();

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern int GetWindowTextW(IntPtr hwnd, [Out] char[] text, int maxCount);

	[DllImport("user32.dll", CharSet = CharSet.Unicode)]
	private static extern int GetClassNameW(IntPtr hwnd, [Out] char[] className, int maxCount);

	[DllImport("kernel32.dll", SetLastError = true)]
	private static extern bool ProcessIdToSessionId(uint processId, out uint sessionId);

	[DllImport("dwmapi.dll")]
	private static extern int DwmGetWindowAttribute(IntPtr hwnd, int attribute, out int value, int size);

	/// <summary>
	/// Field order and types must match the native layout. The IntPtr heap field changes size with
	/// process bitness, and szExeFile is a fixed 260-character buffer.
	/// </summary>
	[StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
	private struct PROCESSENTRY32W
	{
		public uint dwSize;
		public uint cntUsage;
		public uint th32ProcessID;
		public IntPtr th32DefaultHeapID;
		public uint th32ModuleID;
		public uint cntThreads;
		public uint th32ParentProcessID;
		public int pcPriClassBase;
		public uint dwFlags;
		[MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
		public string szExeFile;
	}

	#endregion
}
