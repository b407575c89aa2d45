/*
 * Defines the results a call job can report, a record of a file with no speech, and a
 * JSON-serializable model of one transcribed call. The model holds source and model settings,
 * speaker-cluster maps, segments and speakers. Its JSON-ignored properties compute display text
 * from Timestamp, DurationSeconds, Segments and Speakers and are never stored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json.Serialization;
using VelviRo.Core.Utilities;

namespace VelviRo.Core.Models;

public sealed record NoSpeechOutcome(string FileName, DateTime AtUtc);

public sealed record CallJobOutcome(bool Committed, bool Cancelled, bool Blocked, string? Error)
{
    /// <summary>
    /// Shared fixed outcomes. Only Failed carries an error message.
    /// </summary>
    internal static readonly CallJobOutcome Done = new(true, false, false, null);
    internal static readonly CallJobOutcome WasCancelled = new(false, true, false, null);
    internal static readonly CallJobOutcome WasBlocked = new(false, false, true, null);

    /// <summary>
    /// Committed defaults to false, so a failure is reported as uncommitted unless the caller
    /// passes true.
    /// </summary>
    internal static CallJobOutcome Failed(string error, bool committed = false) => new(committed, false, false, error);
}

public sealed class CallTranscriptionItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FileName { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public double DurationSeconds { get; set; }
    public string? SourceFilePath { get; set; }
    public string? RecordingFolderPath { get; set; }
    public string? ModelId { get; set; }
    public string? ModelName { get; set; }
    public double? ClusteringThreshold { get; set; }
    public double? MinSegmentDuration { get; set; }
    public double? ExecutionTimeSeconds { get; set; }
    public List<string>? LanguagesSetting { get; set; }
    public string? DiarizationMethod { get; set; }
    public Dictionary<int, float[]>? ClusterCentroids { get; set; }
    public Dictionary<int, Guid>? ConfirmedClusters { get; set; }

    public Dictionary<int, Guid>? SoftSuggestedClusters { get; set; }

    /// <summary>
    /// When this is null, the property is left out of the serialized JSON rather than written as
    /// null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<int, Guid>? RecognisedLocalClusters { get; set; }

    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Dictionary<int, Guid>? AutomaticMeClusters { get; set; }
    public List<DiarizedSegment> Segments { get; set; } = new();
    public List<SpeakerProfile> Speakers { get; set; } = new();

    [JsonIgnore] public string FormattedTime => DisplayDates.FormattedTime(Timestamp);

    [JsonIgnore]
    public string FormattedDuration
    {
        get
        {
            // The casts truncate, so 125.9 seconds gives m=2 and s=5, shown as "2m 5s". Anything
            // under a minute shows only seconds, such as "45s".
            int m = (int)DurationSeconds / 60, s = (int)DurationSeconds % 60;
            return m > 0 ? $"{m}m {s}s" : $"{s}s";
        }
    }

    [JsonIgnore]
    public string Preview
    {
        get
        {
            var first = Segments.FirstOrDefault();
            if (first == null) return "No content";
            // With no matching speaker, the label is 1-based, so SpeakerId 0 shows as "Speaker 1".
            string label = Speakers.FirstOrDefault(s => s.Id == first.SpeakerId)?.Name
                ?? $"Speaker {first.SpeakerId + 1}";
            // Text over 40 characters keeps its first 40 and gains "...".
            string text = first.Text.Length > 40 ? first.Text[..40] + "..." : first.Text;
            return $"[{label}] {text}";
        }
    }

    /// <summary>
    /// Words are split on single spaces with empty entries dropped, so repeated spaces add no
    /// words, but tabs and newlines do not separate words. The result is 0 when no segment has the
    /// speaker.
    /// </summary>
    public int WordCount(int speakerId) => Segments.Where(s => s.SpeakerId == speakerId)
        .Sum(s => s.Text.Split(' ', StringSplitOptions.RemoveEmptyEntries).Length);
}
