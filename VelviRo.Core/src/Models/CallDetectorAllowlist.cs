namespace VelviRo.Core.Models;

/// <summary>
/// Which processes count as comms apps and which window titles look like a call, read from
/// <see cref="CallAllowlistEntry"/> items. Only enabled entries with a match key take part. The
/// static BuiltIn members answer the same questions from <see cref="BuiltInEntries"/>.
/// </summary>
public sealed class CallDetectorAllowlist
{
    /// <summary>Browser process names, without ".exe"; a browser only counts through a title entry.</summary>
    public static IReadOnlySet<string> BrowserProcessNames { get; } =
        new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "msedge", "chrome", "firefox", "brave", "opera", "vivaldi", "arc",
        };

    /// <summary>The default list, as fresh entries each time so a caller may change its copy.</summary>
    public static IReadOnlyList<CallAllowlistEntry> BuiltInEntries =>
    [
        App("Teams", "ms-teams"), App("Teams", "Teams"), App("Zoom", "Zoom"), App("Zoom", "CptHost"),
        App("Webex", "CiscoCollabHost"), App("Webex", "atmgr"), App("Webex", "webexmta"),
        App("Slack", "slack"), App("Discord", "Discord"), App("Skype", "Skype"),
        Site("Google Meet", "Meet - "), Site("Teams", "Microsoft Teams"), Site("Zoom", "Zoom Meeting"),
        Site("Webex", "Webex"), Site("Jitsi Meet", "Jitsi Meet"), Site("Whereby", "Whereby"),
    ];

    private static readonly CallDetectorAllowlist BuiltIn = new(BuiltInEntries);

    private readonly List<CallAllowlistEntry> _entries;

    public CallDetectorAllowlist(IEnumerable<CallAllowlistEntry> entries)
    {
        ArgumentNullException.ThrowIfNull(entries);
        _entries = entries.Where(e => e.Enabled && e.MatchKey.Length > 0).ToList();
    }

    public static bool BuiltInIsProcessAllowed(string procName) => BuiltIn.IsProcessAllowed(procName);
    public static string? BuiltInSiteDisplayNameFor(string title) => BuiltIn.SiteDisplayNameFor(title);
    public static bool BuiltInTitleLooksLikeCall(string title) => BuiltIn.TitleLooksLikeCall(title);

    /// <summary>
    /// True for a process named by a process entry, and for a browser while any title entry is
    /// enabled (the title test then decides).
    /// </summary>
    public bool IsProcessAllowed(string procName) =>
        ProcessEntryFor(procName) != null
        || (BrowserProcessNames.Contains(ProcessKey(procName)) && TitleEntries().Any());

    /// <summary>The display name of the process entry that names this process, or null.</summary>
    public string? AppDisplayNameFor(string procName) => NonEmpty(ProcessEntryFor(procName)?.DisplayName);

    /// <summary>The display name of the first title entry the title contains, or null.</summary>
    public string? SiteDisplayNameFor(string title) =>
        NonEmpty(TitleEntries().FirstOrDefault(e => Contains(title, e))?.DisplayName);

    /// <summary>True when the title contains any title entry's keyword, named or not.</summary>
    public bool TitleLooksLikeCall(string title) => TitleEntries().Any(e => Contains(title, e));

    private IEnumerable<CallAllowlistEntry> TitleEntries() =>
        _entries.Where(e => e.Kind == CallAllowlistKind.WindowTitleContains);

    private CallAllowlistEntry? ProcessEntryFor(string procName) =>
        _entries.FirstOrDefault(e => e.Kind == CallAllowlistKind.ProcessName
            && ProcessKey(e.MatchKey) == ProcessKey(procName));

    private static bool Contains(string? title, CallAllowlistEntry e) =>
        title?.Contains(e.MatchKey, StringComparison.OrdinalIgnoreCase) == true;

    private static string ProcessKey(string? name)
    {
        var n = (name ?? string.Empty).Trim().ToLowerInvariant();
        return n.EndsWith(".exe", StringComparison.Ordinal) ? n[..^4] : n;
    }

    private static string? NonEmpty(string? s) => string.IsNullOrEmpty(s) ? null : s;

    private static CallAllowlistEntry App(string name, string process) =>
        new() { DisplayName = name, Kind = CallAllowlistKind.ProcessName, ProcessName = process, IsBuiltIn = true };

    private static CallAllowlistEntry Site(string name, string keyword) =>
        new() { DisplayName = name, Kind = CallAllowlistKind.WindowTitleContains, TitleKeyword = keyword, IsBuiltIn = true };
}
