namespace VelviRo.Core.Audio;

/// <summary>
/// Keeps the video samples a merge copies in strictly rising time: a sample that a reader placed at
/// or before the one ahead of it is moved to where its predecessor's duration ends, and the moves
/// are counted for the log.
/// </summary>
public sealed class SampleTimeRepair
{
    private long _index = -1;
    private long _last = long.MinValue;
    private long _lastDuration;

    /// <summary>How many samples were moved.</summary>
    public int Repaired { get; private set; }
    /// <summary>The index of the first moved sample; -1 while none was.</summary>
    public long FirstRepairedIndex { get; private set; } = -1;
    /// <summary>The largest move, in 100 ns ticks.</summary>
    public long LargestCorrectionTicks { get; private set; }

    /// <summary>The time the next sample is written at.</summary>
    public long Next(long time, long duration)
    {
        _index++;
        long placed = time;
        if (_last != long.MinValue && time <= _last)
        {
            placed = _last + Math.Max(1L, _lastDuration);
            Repaired++;
            if (FirstRepairedIndex < 0) FirstRepairedIndex = _index;
            LargestCorrectionTicks = Math.Max(LargestCorrectionTicks, placed - time);
        }
        _last = placed;
        _lastDuration = duration;
        return placed;
    }
}
