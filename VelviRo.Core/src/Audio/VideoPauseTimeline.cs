namespace VelviRo.Core.Audio;

/// <summary>
/// The pauses of a screen recording, on one clock in 100 ns ticks: maps a frame's time onto the
/// video's timeline with the paused spans taken out, and picks the times for repeat frames.
/// </summary>
public sealed class VideoPauseTimeline
{
    private readonly object _gate = new();
    private readonly List<(long From, long To)> _spans = new();
    private long _pausedAt = long.MinValue;

    /// <summary>A Stopwatch reading in 100 ns ticks.</summary>
    public static long FromStopwatch(long ticks, long frequency) =>
        (long)((Int128)ticks * TimeSpan.TicksPerSecond / frequency);

    public bool IsPaused { get { lock (_gate) return _pausedAt != long.MinValue; } }

    /// <summary>How many pauses began.</summary>
    public int Pauses { get; private set; }

    /// <summary>The length of the pauses that have ended.</summary>
    public long PausedTicks { get { lock (_gate) return _spans.Sum(s => s.To - s.From); } }

    /// <summary>Starts a pause; a second Pause while paused is ignored.</summary>
    public void Pause(long now)
    {
        lock (_gate)
        {
            if (_pausedAt != long.MinValue) return;
            _pausedAt = now;
            Pauses++;
        }
    }

    /// <summary>Ends the pause; a Resume while not paused is ignored.</summary>
    public void Resume(long now)
    {
        lock (_gate)
        {
            if (_pausedAt == long.MinValue) return;
            _spans.Add((_pausedAt, Math.Max(_pausedAt, now)));
            _pausedAt = long.MinValue;
        }
    }

    /// <summary>
    /// Where a moment lies on the video's timeline, counted from <paramref name="baseTime"/> with the
    /// paused time since then left out; null when it falls in a pause.
    /// </summary>
    public long? Place(long time, long baseTime)
    {
        lock (_gate)
        {
            if (_pausedAt != long.MinValue && time >= _pausedAt) return null;
            long paused = 0;
            foreach (var (from, to) in _spans)
            {
                if (time >= from && time < to) return null;
                paused += Math.Max(0L, Math.Min(to, time) - Math.Max(from, baseTime));
            }
            return time - baseTime - paused;
        }
    }

    /// <summary>
    /// The time to write a repeat of the last frame at: now on the video's timeline, once at least
    /// <paramref name="step"/> has passed since the last written time; null while paused or before then.
    /// </summary>
    public long? KeepAliveAt(long lastWritten, long step, long now, long baseTime) =>
        Place(now, baseTime) is { } position && position >= lastWritten + step ? position : null;
}
