using VelviRo.Core.Models;

namespace VelviRo.Core.Utilities;

/// <summary>
/// Pure algorithm: scan a sorted-by-time segment list for silence gaps that reach the
/// session-split threshold and treat each gap as a session boundary. The caller supplies
/// the threshold.
/// </summary>
public static class SessionSplitter
{
    /// <summary>
    /// Compute the set of silence-gap boundary times (in seconds) within the diarized
    /// segment set. Returns break times — the latest end among the segments before each
    /// silence gap that reached the threshold. Empty when no silences do.
    ///
    /// Algorithm:
    ///   sort segments by start time
    ///   for i in 0..&lt;(segments.count - 1):
    ///     end = max(end, segments[i].endTime)
    ///     if segments[i+1].startTime - end &gt;= thresholdSeconds:
    ///       breaks.append(end)
    /// </summary>
    /// <param name="segments">Unsorted segment set; sorted inside.</param>
    /// <param name="thresholdSeconds">Minimum silence duration to count as a session break.
    /// Must be positive. Zero, negative, or non-finite input returns an empty list (no
    /// session breaks computed).</param>
    /// <returns>Break times (seconds), in ascending order.</returns>
    public static IReadOnlyList<double> ComputeSessionBreaks(
        IReadOnlyList<DiarizedSegment> segments,
        double thresholdSeconds)
    {
        // NaN compares false here, yet gap >= NaN is also false, so a NaN threshold yields no
        // breaks either.
        if (thresholdSeconds <= 0)
        {
            // SessionSplitter is given a non-positive threshold.
            // Returning an empty break list on non-positive input is the
            // defensive behaviour — no gap is longer than a non-positive
            // threshold.
            return Array.Empty<double>();
        }

        // A single segment has no neighbour to leave a gap to.
        if (segments is null || segments.Count < 2)
        {
            return Array.Empty<double>();
        }

        // OrderBy is stable, so segments with the same start keep their input order.
        var sorted = segments.OrderBy(s => s.StartTime).ToList();
        var breaks = new List<double>();
        // The latest end so far: a long segment still covers any shorter one that starts
        // inside it, so silence begins only once every earlier segment has ended.
        double end = double.NegativeInfinity;
        for (int i = 0; i < sorted.Count - 1; i++)
        {
            end = Math.Max(end, sorted[i].EndTime);
            // Overlapping segments give a negative gap and never break, since the threshold is
            // positive.
            double gap = sorted[i + 1].StartTime - end;
            if (gap >= thresholdSeconds)
            {
                breaks.Add(end);
            }
        }
        return breaks;
    }

    /// <summary>
    /// Split a segment set into ordered "sessions" — runs of segments with no gap reaching
    /// the threshold. The first session starts at the first segment's start; each
    /// subsequent session starts at the segment following a break.
    ///
    /// The break *time* itself is the end of the previous session for grouping purposes;
    /// callers who want the boundary should call <see cref="ComputeSessionBreaks"/> directly.
    /// </summary>
    /// <param name="segments">Unsorted segments. Sorted inside.</param>
    /// <param name="thresholdSeconds">Minimum gap to start a new session. Must be positive.</param>
    /// <returns>Sessions, ordered by start time. Each session is itself a sorted list of
    /// segments. Empty input returns an empty list.</returns>
    public static IReadOnlyList<IReadOnlyList<DiarizedSegment>> SplitIntoSessions(
        IReadOnlyList<DiarizedSegment> segments,
        double thresholdSeconds)
    {
        // A null list is treated as empty, as in ComputeSessionBreaks.
        if (segments is null || segments.Count == 0)
        {
            return new List<IReadOnlyList<DiarizedSegment>>();
        }

        if (thresholdSeconds <= 0)
        {
            // Non-positive threshold = single session, all segments in their given order.
            return new List<IReadOnlyList<DiarizedSegment>> { segments };
        }

        var sorted = segments.OrderBy(s => s.StartTime).ToList();
        var sessions = new List<IReadOnlyList<DiarizedSegment>>();
        var current = new List<DiarizedSegment> { sorted[0] };

        // Each gap is measured from the latest end so far, so e.g. ends 10 s and next start
        // 40 s with a threshold of 30 s opens a new session.
        double end = sorted[0].EndTime;
        for (int i = 1; i < sorted.Count; i++)
        {
            double gap = sorted[i].StartTime - end;
            end = Math.Max(end, sorted[i].EndTime);
            if (gap >= thresholdSeconds)
            {
                sessions.Add(current);
                current = new List<DiarizedSegment>();
            }
            current.Add(sorted[i]);
        }

        // current always holds at least the last segment here, so this check always passes.
        if (current.Count > 0)
        {
            sessions.Add(current);
        }

        return sessions;
    }
}
