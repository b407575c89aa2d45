/*
 * Holds a transcription's trimmed text, optional language, timed segments and audio duration, and
 * Simple builds a result without segments.
 */
namespace VelviRo.Core.Transcription;

using System;
using System.Collections.Generic;

public sealed record TranscriptionSegment(TimeSpan StartTime, TimeSpan EndTime, string Text);

public sealed record TranscriptionResult(
    string Text,
    string? Language,
    IReadOnlyList<TranscriptionSegment> Segments,
    TimeSpan Duration)
{
    public static TranscriptionResult Simple(string text, string? language, TimeSpan duration)
    {
        // An empty array rather than null lets callers enumerate Segments without a null check.
        return new TranscriptionResult(text, language, Array.Empty<TranscriptionSegment>(), duration);
    }
}
