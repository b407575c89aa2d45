namespace VelviRo.Core.Audio;

/// <summary>
/// Admits capture frames for re-emission onto a fixed <see cref="Fps"/> clock,
/// carrying nothing between calls but two counters.
///
/// <para>Slots are absolute: the grid is anchored to the first frame's timestamp, so
/// the clock never drifts with the feed, and a frame whose slot is already taken is
/// refused.</para>
/// </summary>
public sealed class VideoFrameGate
{
    private readonly long _interval;
    private long _origin = long.MinValue;
    private long _lastSlot = -1;

    public VideoFrameGate(int fps)
    {
        if (fps <= 0)
            throw new ArgumentOutOfRangeException(nameof(fps));
        Fps = fps;
        // Integer division truncates the interval; for example, 30 fps gives 333333 ticks, so
        // slots drift by about 10 ticks per second from true 30 fps.
        _interval = TimeSpan.TicksPerSecond / fps;
    }

    public int Fps { get; }

    /// <summary>Duration of one slot in ticks (a <see cref="TimeSpan"/> tick is 100 ns).</summary>
    public long Interval => _interval;

    /// <summary>
    /// The slot time this frame should be stamped with, or <c>null</c> when its slot
    /// is already written. Timestamps are ticks on any one source clock; the gate
    /// makes no assumption about that clock's epoch.
    /// </summary>
    public long? Take(long timestamp) => Take(timestamp, long.MinValue);

    /// <summary>
    /// As <see cref="Take(long)"/>, but never returns a slot time at or before
    /// <paramref name="writtenUpTo"/>: such a frame moves to the first slot after it.
    /// </summary>
    public long? Take(long timestamp, long writtenUpTo)
    {
        // The first frame fixes the origin and always lands in slot 0.
        if (_origin == long.MinValue)
            _origin = timestamp;

        // Timestamps earlier than the origin truncate toward zero or go negative; either way they
        // are no greater than _lastSlot and are refused.
        var slot = (timestamp - _origin) / _interval;
        if (slot <= _lastSlot)
            return null;
        if (writtenUpTo != long.MinValue && _origin + slot * _interval <= writtenUpTo)
            slot = (writtenUpTo - _origin) / _interval + 1;

        _lastSlot = slot;
        return _origin + slot * _interval;
    }
}
