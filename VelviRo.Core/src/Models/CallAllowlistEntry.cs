using System;
using System.Text.Json.Serialization;

namespace VelviRo.Core.Models;

/// <summary>
/// Whether an allowlist entry is matched against a process name or a window
/// title substring.
/// </summary>
public enum CallAllowlistKind
{
    /// <summary>
    /// Compared through <see cref="CallAllowlistEntry.MatchKey"/>, trimmed and
    /// case-insensitive.
    /// </summary>
    [JsonStringEnumMemberName("processName")]
    ProcessName,

    /// <summary>
    /// A case-insensitive substring match against the window title.
    /// </summary>
    [JsonStringEnumMemberName("windowTitleContains")]
    WindowTitleContains,
}

/// <summary>
/// One entry in the persisted allowlist.
/// </summary>
public sealed class CallAllowlistEntry
{
    /// <summary>
    /// A new entry gets a fresh id; a deserialised entry replaces it through the setter.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();
    public string DisplayName { get; set; } = string.Empty;
    /// <summary>
    /// Selects which of ProcessName and TitleKeyword MatchKey reads; the other one is ignored.
    /// </summary>
    public CallAllowlistKind Kind { get; set; }
    public string? ProcessName { get; set; }
    public string? TitleKeyword { get; set; }
    public bool Enabled { get; set; } = true;

    /// <summary>
    /// True for an entry that shipped as the default list rather than one the
    /// user added.
    /// </summary>
    public bool IsBuiltIn { get; set; }

    /// <summary>
    /// The process name or title keyword, depending on <see cref="Kind"/>,
    /// trimmed and lowercased; empty when it is not set.
    /// </summary>
    [JsonIgnore]
    public string MatchKey =>
        (Kind == CallAllowlistKind.ProcessName ? ProcessName : TitleKeyword)
        ?.Trim().ToLowerInvariant() ?? string.Empty;
}
