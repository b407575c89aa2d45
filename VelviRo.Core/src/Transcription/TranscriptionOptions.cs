namespace VelviRo.Core.Transcription;

using System;
using System.Collections.Generic;

/// <summary>
/// Immutable settings record; callers derive variants with a with-expression instead of mutating a
/// shared instance.
/// </summary>
public sealed record TranscriptionOptions
{
    // Defaults used when no options are given
    public string Language { get; init; } = "auto";
    public bool Translate { get; init; } = false;

    public float Temperature { get; init; } = 0.0f;
    public float TemperatureIncrement { get; init; } = 0.2f;
    /// <summary>
    /// Negative value is the default here; this type gives it no other handling.
    /// </summary>
    public int BeamSize { get; init; } = -1;

    public bool SuppressBlank { get; init; } = true;
    public bool SuppressNonSpeechTokens { get; init; } = true;

    public string? InitialPrompt { get; init; } = null;

    /// <summary>0 = auto-detect based on processor count.</summary>
    public int MaxThreads { get; init; } = 0;

    /// <summary>
    /// Maximum initial timestamp (seconds) for greedy decoding temperature fallback.
    /// </summary>
    public float MaxInitialTimestamp { get; init; } = 1.0f;

    /// <summary>
    /// Length penalty for beam search sequence ranking.
    /// -1 = disabled (raw sum of log-probs).
    /// </summary>
    public float LengthPenalty { get; init; } = -1.0f;

    /// <summary>
    /// Maximum segment length in characters. 0 = unlimited.
    /// </summary>
    public int MaxSegmentLength { get; init; } = 0;

    public bool WordTimestamps { get; init; } = false;

    /// <summary>
    /// When true, disables nospeech + logprob exits from greedy temperature fallback
    /// but keeps the compression-ratio fallback. Used during quality fallback to
    /// prevent the model from giving up prematurely on budget-mode audio.
    /// </summary>
    public bool PermissiveDecoding { get; init; } = false;

    /// <summary>
    /// High-recall mode for max-quality retry: forces greedy (best_of=1), disables
    /// nospeech exit, and enables logprob exit with lenient thresholds. Designed for
    /// soft sentences where the model would nospeech-exit due to uncertainty.
    /// </summary>
    public bool HighRecall { get; init; } = false;

    /// <summary>
    /// No property in this type reads these flags; their effect depends on the engine consuming the
    /// options.
    /// </summary>
    public bool NoTimestamps { get; init; } = false;

    /// <summary>
    /// Preferred languages whose tokens should not be suppressed during decode.
    /// Format: ISO 639-1 codes (e.g., "en", "de"). Empty = no filtering.
    /// </summary>
    public IReadOnlyList<string> PreferredLanguages { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Returns the effective thread count: caller's explicit value, or auto-detected.
    /// </summary>
    internal int EffectiveThreadCount
    {
        get
        {
            // An explicit count is capped at 16 but not raised, so 4 stays 4 and 32 becomes 16.
            if (MaxThreads > 0) return Math.Min(MaxThreads, 16);
            // With no explicit count, uses all logical processors, clamped to 1..16; a 24-core
            // machine gets 16.
            return Math.Clamp(Environment.ProcessorCount, 1, 16);
        }
    }

    /// <summary>
    /// Thread count for background tasks: one fewer than logical processors,
    /// keeping UI and audio threads responsive. Range: 1..16.
    /// </summary>
    public static int BackgroundThreadCount =>
        Math.Clamp(Environment.ProcessorCount - 1, 1, 16);

    /// <summary>
    /// Returns a fresh instance on every access, so no two callers share one object.
    /// </summary>
    public static TranscriptionOptions Default => new();
}
