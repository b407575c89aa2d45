/*
 * Records for a transcript segment's search input and its hit result, plus SearchNeedle, which
 * matches text containing any of its alternatives.
 */
namespace VelviRo.Core.Models;

public readonly record struct RawSearchSegment(
    Guid RecordingId,
    string RecordingName,
    DateTime RecordingDate,
    Guid SegmentId,
    string Speaker,
    double Start,
    string Text);

public sealed record TranscriptSearchHit(
    Guid SegmentId,
    Guid RecordingId,
    string RecordingName,
    DateTime RecordingDate,
    string Speaker,
    double StartTime,
    string Snippet);

public sealed class SearchNeedle
{
    public SearchNeedle(IReadOnlyList<string> alternatives) => Alternatives = alternatives;
    public IReadOnlyList<string> Alternatives { get; }
    /// <summary>
    /// Ordinal, case-sensitive substring test; an empty alternatives list never matches.
    /// </summary>
    public bool Matches(string haystack)
    {
        for (int i = 0; i < Alternatives.Count; i++)
            if (haystack.Contains(Alternatives[i], StringComparison.Ordinal)) return true;
        return false;
    }
}
