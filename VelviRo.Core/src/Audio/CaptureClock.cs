using System;
using System.Diagnostics;

namespace VelviRo.Core.Audio;

/// <summary>
/// The capture session's single notion of "now", on the Stopwatch (QueryPerformanceCounter)
/// clock unless another tick source is supplied.
///
/// Also the capture session's pause: while paused, <see cref="ElapsedSeconds"/> stops and
/// the paused time is subtracted from the elapsed time afterwards, so a pause leaves no hole
/// in the timeline.
/// </summary>
/// <remarks>
/// The pause is poll-read state. Gap detection is deliberately not here — see
/// <see cref="CaptureTimeline"/>.
/// </remarks>
internal sealed class CaptureClock
{
    private readonly Func<long> _now;
    /// <summary>
    /// Ticks per second of the tick source; every tick difference is divided by this, so it must
    /// match the source.
    /// </summary>
    private readonly double _frequency;
    private readonly object _lock = new();
    // All in the clock's own ticks; one lock, so a concurrent read never sees a paused
    // stretch half-subtracted.
    private long _pausedTicks;
    private long _pausedAt;
    private bool _paused;

    /// <summary><paramref name="frequency"/> must be in <paramref name="now"/>'s tick domain.</summary>
    public CaptureClock(Func<long>? now = null, long? frequency = null)
    {
        _now = now ?? Stopwatch.GetTimestamp;
        _frequency = frequency ?? Stopwatch.Frequency;
        // Read once at construction; ElapsedSeconds is zero here, and everything is measured from
        // this instant.
        OriginTicks = _now();
    }

    /// <summary>The session's t=0 in the clock's ticks.</summary>
    public long OriginTicks { get; }

    /// <summary>Seconds since the origin, not counting any paused stretch.</summary>
    public double ElapsedSeconds
    {
        get
        {
            lock (_lock)
                return ((_paused ? _pausedAt : _now()) - OriginTicks - _pausedTicks) / _frequency;
        }
    }

    public void Pause()
    {
        lock (_lock)
        {
            // A second Pause is ignored so the first pause instant is kept; otherwise the earlier
            // paused stretch would be lost.
            if (_paused) return;
            _pausedAt = _now();
            _paused = true;
        }
    }

    public void Resume()
    {
        lock (_lock)
        {
            // Resume without a pause is ignored; adding from a stale _pausedAt would subtract time
            // that never passed.
            if (!_paused) return;
            // Accumulates across pauses, e.g. pauses of 2 s and 3 s leave ElapsedSeconds 5 s
            // behind the raw clock.
            _pausedTicks += _now() - _pausedAt;
            _paused = false;
        }
    }
}
