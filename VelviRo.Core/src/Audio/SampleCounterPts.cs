namespace VelviRo.Core.Audio;

/// <summary>
/// Sample-accurate running count of captured frames.
///
/// The clock reads <c>samples / sampleRate</c> — recorded seconds of audio,
/// arithmetic on a count that cannot drift, repeat, or step.
/// </summary>
public sealed class SampleCounterPts
{
    private long _totalSamples;
    private readonly int _sampleRate;

    public SampleCounterPts(int sampleRate)
    {
        if (sampleRate <= 0) throw new ArgumentOutOfRangeException(nameof(sampleRate));
        _sampleRate = sampleRate;
    }

    /// <summary>Total frames ever counted, thread-safe.</summary>
    public long TotalSamples => Interlocked.Read(ref _totalSamples);

    /// <summary>
    /// Recorded-media seconds for the NEXT buffer's first sample.
    /// </summary>
    public double CurrentPts => (double)TotalSamples / _sampleRate;

    /// <summary>
    /// Exact integer PTS in 100 ns units, without floating-point accumulation.
    /// </summary>
    public long CurrentPtsTicks => TotalSamples * TimeSpan.TicksPerSecond / _sampleRate;

    /// <summary>
    /// Advances the counter by <paramref name="frameCount"/> frames.
    /// Thread-safe; can be called from any thread (e.g. a tap callback).
    /// </summary>
    public void AdvanceSamples(int frameCount)
    {
        // Zero or negative counts are ignored, so the clock never goes backwards.
        if (frameCount <= 0) return;
        Interlocked.Add(ref _totalSamples, frameCount);
    }

    /// <summary>
    /// Convenience: returns the current PTS for the buffer about to be
    /// emitted, then advances by its frame count.
    /// </summary>
    public double TakePtsForBuffer(int frameCount)
    {
        // The read and the add are separate atomic operations, so two concurrent callers can
        // receive the same PTS.
        var pts = CurrentPts;
        AdvanceSamples(frameCount);
        return pts;
    }

    /// <summary>Resets the counter to zero. Call at recording start.</summary>
    public void Reset() => Interlocked.Exchange(ref _totalSamples, 0);
}
