using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using VelviRo.Core.Utilities;

namespace VelviRo.Core.Models;

/// <summary>
/// Post-transcription find/replace rules applied to every dictated utterance.
///
/// Rules are matched in order, and the output of one rule feeds the next.
/// Matching is case-insensitive by default — dictation is almost never
/// expected to preserve the user's exact capitalization of a substitution.
/// </summary>
public sealed class TextReplacementRule
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Find { get; set; } = string.Empty;
    public string Replace { get; set; } = string.Empty;
    public bool IsEnabled { get; set; } = true;

    /// <summary>
    /// When true, <see cref="Find"/> is a .NET regular expression and
    /// <see cref="Replace"/> supports capture-group references ($1, ${name}).
    /// </summary>
    public bool IsRegex { get; set; }

    // Default to match-any-case: dictation often produces differently cased text than the user meant.
    public bool IsCaseSensitive { get; set; }
}

/// <summary>
/// Owns the user's find/replace rules and applies them to finalized dictation
/// text before it is pasted. Rules are stored locally as JSON.
/// </summary>
public sealed partial class TextReplacements : ObservableObject
{
    private static readonly JsonSerializerOptions WriteOptions = new() { WriteIndented = true };
    private static readonly JsonSerializerOptions ReadOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        AllowTrailingCommas = true,
        ReadCommentHandling = JsonCommentHandling.Skip
    };

    private readonly ILogger<TextReplacements> _logger;
    private readonly string _rulesFilePath;
    private bool _loading;

    [ObservableProperty]
    private List<TextReplacementRule> _rules = new();

    [ObservableProperty]
    private bool _isEnabled = true;

    public TextReplacements(ILogger<TextReplacements> logger, string? rulesFilePathOverride = null)
    {
        _logger = logger;

        if (rulesFilePathOverride is not null)
        {
            _rulesFilePath = rulesFilePathOverride;
            var dir = Path.GetDirectoryName(_rulesFilePath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        }
        else
        {
            // Replacement rules are user preference, so they live in local app data.
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Lesskeys");
            Directory.CreateDirectory(dir);
            _rulesFilePath = Path.Combine(dir, "text_replacements.json");
        }

        _loading = true;
        try
        {
            LoadRules();
        }
        finally
        {
            _loading = false;
        }
    }

    /// <summary>
    /// Ids of rules that failed to apply this session.
    /// A broken rule must never cost the dictation it would have been applied to,
    /// so <see cref="Apply"/> skips it — but warns once, instead of crashing every paste.
    /// Keyed by Id rather than pattern, since two rules can share a pattern.
    /// </summary>
    private readonly HashSet<Guid> _warnedRuleIds = new();

    /// <summary>
    /// Applies all enabled rules, in order, to the supplied text.
    /// </summary>
    public string Apply(string text)
    {
        // With the master switch off, text passes through unchanged even if rules are enabled.
        if (!IsEnabled || Rules.Count == 0) return text;

        var result = text;
        // Snapshot: the settings UI mutates Rules (move, toggle, a newly added blank
        // rule), including from another thread.
        foreach (var rule in Rules.ToArray())
        {
            // Blank Find is skipped: a new empty rule from the UI must not match everywhere or
            // throw.
            if (!rule.IsEnabled || string.IsNullOrWhiteSpace(rule.Find)) continue;

            try
            {
                if (rule.IsRegex)
                {
                    // The timeout bounds the damage of a catastrophically
                    // backtracking pattern like (a+)+b.
                    var options = rule.IsCaseSensitive ? RegexOptions.None : RegexOptions.IgnoreCase;

                    // A new Regex is built per rule per call; an invalid pattern throws here and
                    // lands in the catch below.
                    var regex = new Regex(rule.Find, options, TimeSpan.FromMilliseconds(100));
                    result = regex.Replace(result, rule.Replace ?? string.Empty);
                }
                else
                {
                    var comparison = rule.IsCaseSensitive
                        ? StringComparison.Ordinal
                        : StringComparison.OrdinalIgnoreCase;

                    // Literal replace, so $ and backslashes in Replace are inserted as typed.
                    result = result.Replace(rule.Find, rule.Replace ?? string.Empty, comparison);
                }
            }
            catch (Exception ex)
            {
                // Warns only the first failure per rule Id; the rule is still retried and skipped
                // on every later call.
                if (_warnedRuleIds.Add(rule.Id))
                    _logger.LogWarning(ex, "Text replacement rule skipped (regex={IsRegex}): {Find}", rule.IsRegex, rule.Find);
            }
        }

        return result;
    }

    public void AddRule(string find, string replace, bool isCaseSensitive = false, bool isRegex = false)
    {
        var rule = new TextReplacementRule
        {
            Find = find,
            Replace = replace,
            IsCaseSensitive = isCaseSensitive,
            IsRegex = isRegex,
            IsEnabled = true
        };
        Rules.Add(rule);
        SaveRules();
    }

    public void UpdateRule(TextReplacementRule rule)
    {
        var index = Rules.FindIndex(r => r.Id == rule.Id);
        if (index >= 0)
        {
            Rules[index] = rule;
            // The edited rule may now be valid or broken differently, so its warning is re-armed.
            _warnedRuleIds.Remove(rule.Id);
            SaveRules();
        }
    }

    /// <summary>
    /// Called when a rule's own text fields commit, to save in-place edits
    /// and re-arm the invalid-regex warnings.
    /// </summary>
    public void CommitEdits()
    {
        // Edits made in place do not go through UpdateRule, so every warning is re-armed here.
        _warnedRuleIds.Clear();
        SaveRules();
    }

    public void DeleteRule(TextReplacementRule rule)
    {
        Rules.RemoveAll(r => r.Id == rule.Id);
        SaveRules();
    }

    public void DeleteRuleAt(int index)
    {
        if (index >= 0 && index < Rules.Count)
        {
            Rules.RemoveAt(index);
            SaveRules();
        }
    }

    public void MoveRule(int fromIndex, int toIndex)
    {
        if (fromIndex < 0 || fromIndex >= Rules.Count) return;
        if (toIndex < 0 || toIndex >= Rules.Count) return;

        var rule = Rules[fromIndex];
        Rules.RemoveAt(fromIndex);
        // Insert uses toIndex against the shortened list, so the rule ends exactly at toIndex;
        // moving index 0 to 2 of [A,B,C] gives [B,C,A].
        Rules.Insert(toIndex, rule);
        SaveRules();
    }

    /// <summary>
    /// Adds rules from a JSON document. Accepts either the bare array format produced by
    /// <see cref="ExportRules"/> or the full settings-file shape with an Enabled master switch.
    /// Null rules are dropped; a null Find/Replace side is normalized to an empty string. Ids are
    /// regenerated so an import can never collide with an existing rule. Rules are added to
    /// the end of the list, after any already present. Returns how many were accepted.
    /// </summary>
    /// <exception cref="FormatException">The document is valid JSON but contains no rules list.</exception>
    /// <exception cref="JsonException">The document is not valid JSON.</exception>
    public int ImportRules(string json)
    {
        var parsed = ParseRulesJson(json)
            ?? throw new FormatException("The file does not contain a list of replacement rules.");

        // Only the rules are taken; an Enabled flag in an imported settings file never changes the
        // master switch.
        var imported = parsed.Rules.Where(r => r is not null).ToList();

        foreach (var rule in imported)
        {
            // Fresh Ids also reset per-rule warnings and allow the same file to be imported twice.
            rule.Id = Guid.NewGuid();
            rule.Find ??= string.Empty;
            rule.Replace ??= string.Empty;
        }

        // An empty import writes nothing.
        if (imported.Count > 0)
        {
            Rules.AddRange(imported);
            SaveRules();
        }

        return imported.Count;
    }

    /// <summary>Serializes the rules as a bare JSON array; the master switch is not included.</summary>
    public string ExportRules() => JsonSerializer.Serialize(Rules, WriteOptions);

    /// <summary>
    /// Parses either the bare array or the full settings-file shape. An absent Enabled
    /// master defaults to true, so both file flavours round-trip without loss. Returns null
    /// when no rules list is found.
    /// </summary>
    internal static (bool Enabled, List<TextReplacementRule> Rules)? ParseRulesJson(string json)
    {
        if (string.IsNullOrWhiteSpace(json)) return null;

        // The first non-whitespace character decides the shape; anything else, even valid JSON
        // like a number, returns null.
        switch (json.AsSpan().TrimStart()[0])
        {
            case '[':
                var list = JsonSerializer.Deserialize<List<TextReplacementRule>>(json, ReadOptions);
                // A literal null array yields null, which callers treat as no rules list.
                return list is null ? null : (true, list);
            case '{':
                var file = JsonSerializer.Deserialize<RulesFile>(json, ReadOptions);
                // An object without a Rules list returns null; IsEnabled falls back to true when
                // absent.
                return file?.Rules is null ? null : (file.IsEnabled, file.Rules);
            default:
                return null;
        }
    }

    /// <summary>
    /// Only called from the constructor with _loading set, so assigning IsEnabled here does not
    /// trigger a save.
    /// </summary>
    private void LoadRules()
    {
        // Defaults are seeded only when the file is missing; an unreadable or empty file keeps an
        // empty list without overwriting it.
        if (!File.Exists(_rulesFilePath))
        {
            // First run: seed with a few examples so the feature makes sense at a glance.
            AddDefaultRules();
            return;
        }

        try
        {
            var parsed = ParseRulesJson(File.ReadAllText(_rulesFilePath));
            if (parsed is not null)
            {
                // Null entries in the stored array are dropped so Apply never meets a null rule.
                Rules = parsed.Value.Rules.Where(r => r is not null).ToList();
                IsEnabled = parsed.Value.Enabled;
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to load text replacement rules");
        }
    }

    private void SaveRules()
    {
        try
        {
            // The full shape is saved so the master switch persists alongside the rules.
            var payload = new RulesFile { IsEnabled = IsEnabled, Rules = Rules };
            JsonPersistence.SaveText(_rulesFilePath, JsonSerializer.Serialize(payload, WriteOptions));
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save text replacement rules");
        }
    }

    private void AddDefaultRules()
    {
        // All off by default — they are templates, not behavior the user opted into.
        Rules = new List<TextReplacementRule>
        {
            new() { Find = "my email",   Replace = "your@email.com",            IsCaseSensitive = false, IsEnabled = false },
            new() { Find = "my phone",   Replace = "+1 (555) 123-4567",         IsCaseSensitive = false, IsEnabled = false },
            new() { Find = "my address", Replace = "123 Main St, City, State 12345", IsCaseSensitive = false, IsEnabled = false }
        };
        // Saving the seeds creates the file, so they are only added on the very first run.
        SaveRules();
    }

    partial void OnIsEnabledChanged(bool value)
    {
        // Skip saving while the constructor is loading the rules file.
        if (_loading) return;
        SaveRules();
    }

    private sealed class RulesFile
    {
        public bool IsEnabled { get; set; } = true;
        public List<TextReplacementRule> Rules { get; set; } = new();
    }
}
