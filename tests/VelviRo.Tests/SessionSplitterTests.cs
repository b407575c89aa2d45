/*
 * Checks SessionSplitter on unsorted segments, whose sessions and breaks must still come out in
 * time order.
 */
using VelviRo.Core.Models;
using VelviRo.Core.Utilities;
using Xunit;

namespace VelviRo.Tests;

public class SessionSplitterTests
{
    private static DiarizedSegment Seg(double start, double end) => new() { StartTime = start, EndTime = end };

    [Fact]
    public void GapReachingThresholdStartsNewSession()
    {
        // Sorted, these are 0–10, 12–20 and 40–45. The 2 s gap stays inside a session, while the
        // 20 s gap from 20 to 40 meets the threshold and starts a new one. The break is recorded
        // at 20, where the first session ends.
        var segments = new[] { Seg(40, 45), Seg(0, 10), Seg(12, 20) };

        var sessions = SessionSplitter.SplitIntoSessions(segments, 20);
        var breaks = SessionSplitter.ComputeSessionBreaks(segments, 20);

        Assert.Equal(2, sessions.Count);
        Assert.Equal(new[] { 0.0, 12.0 }, sessions[0].Select(s => s.StartTime));
        Assert.Equal(new[] { 20.0 }, breaks);
    }
}
