/*
 * Tracks, on one millisecond clock that starts at zero at the paste, the first read of the
 * borrowed clipboard and the first time another owner takes it. From that shared state it derives
 * both the report and the restore schedule, so the two always agree. Callers feed events through
 * OnRead and OnClipboardTaken as they arrive. They then call Next repeatedly, sleeping until the
 * returned wake time. ReportAt and FlushHoldsForTheTarget read the same state and change nothing.
 */
using System;

namespace VelviRo.Platform.Windows;

/// Timing of the paste watch.
public sealed record PasteTimings(TimeSpan ReadGrace, TimeSpan BlindWait,
                                  TimeSpan NoReadReport, TimeSpan HandPasteWindow)
{
    /// <summary>
    /// With these values, a target read at 150 ms restores at 350 ms. A non-target read waits until
    /// 2000 ms. With no read at all, the report becomes NotRead at 3000 ms and the restore happens
    /// at 60000 ms.
    /// </summary>
    public static PasteTimings Default { get; } = new(
        ReadGrace: TimeSpan.FromMilliseconds(200),
        BlindWait: TimeSpan.FromMilliseconds(2000),
        NoReadReport: TimeSpan.FromMilliseconds(3000),
        HandPasteWindow: TimeSpan.FromSeconds(60));
}

/// Decides when the clipboard snapshot may be put back after a paste, and what to report about
/// whether the paste was read. The report and the restore are computed from the same reads and
/// takings.
public sealed class PasteWatch
{
    private readonly PasteTimings _t;
    public PasteWatch(PasteTimings? timings = null) => _t = timings ?? PasteTimings.Default;

    public double? FirstReadAtMs { get; private set; }
    public bool FirstReadWasTarget { get; private set; }
    public double? TakenAtMs { get; private set; }

    /// The first read settles the report whoever it is by. A read stamped before the paste
    /// (a negative time) is never counted as the target's.
    public void OnRead(double atMs, bool byTarget)
    {
        // Only the first read is kept; later reads, even by the target, change neither the report
        // nor the restore time.
        if (FirstReadAtMs is not null) return;
        FirstReadAtMs = atMs;
        // A target read with a negative time is recorded as a non-target read, so Next also
        // applies the blind wait to it.
        FirstReadWasTarget = byTarget && atMs >= 0;
    }

    /// The first taking wins.
    public void OnClipboardTaken(double atMs) => TakenAtMs ??= atMs;

    /// Whether <c>PasteDispatch.HandPaste</c> may go on holding the clipboard.
    ///
    /// It may not once the clipboard has been taken, nor once the target has read it. Only a
    /// target read qualifies; a read by anyone else keeps the full wait.
    public bool FlushHoldsForTheTarget(double nowMs, double maxWaitMs)
    {
        if (TakenAtMs is not null) return false;
        if (FirstReadAtMs is not null && FirstReadWasTarget) return false;
        // With no taking and no target read, the hold lasts until maxWaitMs on the same clock.
        return nowMs < maxWaitMs;
    }

    /// The report as of <paramref name="nowMs"/>, once any has settled.
    public Report? ReportAt(double nowMs)
    {
        // Ranked—the first read decides, whoever it was by.
        if (FirstReadAtMs is not null)
            return FirstReadWasTarget ? Report.ReadByTarget : Report.SentNotVerified;
        // A taking with no read before it settles the report at once, without waiting for the
        // no-read time.
        if (TakenAtMs is not null) return Report.SentNotVerified;
        // Null means still undecided, for example at 2999 ms with the default timings; from 3000
        // ms on it is NotRead.
        return nowMs >= _t.NoReadReport.TotalMilliseconds ? Report.NotRead : null;
    }

    /// What to do on this pass, and the clock time to do the next pass at.
    ///
    /// When the first read was not the target's, the restore waits out the blind wait rather
    /// than restoring at once, so a target that reads a little later still finds ours.
    public Step Next(double nowMs, out double wakeAtMs)
    {
        wakeAtMs = double.PositiveInfinity;
        // The wake time stays infinite, so a caller that sleeps until it never returns to this
        // path.
        if (TakenAtMs is not null) return Step.Stop;

        if (FirstReadAtMs is { } readAt)
        {
            // For example, a target read at 150 ms gives max(350, 0) = 350 ms. A non-target read
            // at 150 ms gives max(350, 2000) = 2000 ms, and one at 2500 ms gives 2700 ms.
            var restoreAt = Math.Max(readAt + _t.ReadGrace.TotalMilliseconds,
                                     FirstReadWasTarget ? 0 : _t.BlindWait.TotalMilliseconds);
            if (nowMs >= restoreAt) return Step.RestorePrevious;
            wakeAtMs = restoreAt;
            return Step.Wait;
        }

        var stop = _t.HandPasteWindow.TotalMilliseconds;
        if (nowMs >= stop) return Step.RestorePrevious;

        var report = _t.NoReadReport.TotalMilliseconds;
        // The first wake lands on the no-read report time so the report can settle; after that, it
        // jumps to the end of the hand-paste window. For example, now = 500 wakes at 3000, and now
        // = 3000 wakes at 60000.
        wakeAtMs = nowMs < report ? report : stop;
        return Step.Wait;
    }

    public enum Step
    {
        /// Not yet decidable; reconsider at <see cref="Next"/>'s <c>wakeAtMs</c>.
        Wait,

        /// Put the snapshot back.
        RestorePrevious,

        /// A taking has happened—the restore belongs to that taking, never this path.
        Stop,
    }

    public enum Report
    {
        /// Decisive.
        ReadByTarget,

        /// Read by someone other than the target, or taken before any read.
        SentNotVerified,

        /// Nothing read within the report time.
        NotRead,
    }
}
