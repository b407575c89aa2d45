namespace VelviRo.Core.Audio;

/// <summary>
/// Aligns an audio recording to the video frames it was captured with.
///
/// Capture can start before or after the first video frame. Pure computation: the host
/// supplies stopwatch timestamps measured on one clock and uses the resulting placement.
/// </summary>
public static class AudioVideoSync
{
    /// <summary>
    /// Offset past which the alignment is treated as clock corruption rather than capture
    /// latency.
    /// </summary>
    public static readonly TimeSpan MaxOffset = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Derives the audio-minus-video offset from two stopwatch timestamps measured on the
    /// same clock. Zero when either side has no timestamp yet (or the frequency is invalid).
    /// </summary>
    public static TimeSpan AudioStartOffset(long audioStartTimestamp, long firstFrameTimestamp, long timestampFrequency)
    {
        // A non-positive timestamp means that side has not been captured yet, so no offset is
        // applied.
        if (audioStartTimestamp <= 0 || firstFrameTimestamp <= 0 || timestampFrequency <= 0)
            return TimeSpan.Zero;

        var deltaTicks = audioStartTimestamp - firstFrameTimestamp;
        // Converts stopwatch ticks to TimeSpan ticks; e.g. a delta of 10000000 at 1000000 Hz is 10
        // s, that is 100000000 TimeSpan ticks.
        return TimeSpan.FromTicks((long)Math.Round(deltaTicks * (double)TimeSpan.TicksPerSecond / timestampFrequency));
    }

    /// <summary>
    /// Resolves an offset into a concrete placement on the output track:
    /// - positive offset → audio starts AFTER the first frame;
    /// - negative → audio began before the first frame: the overhang is trimmed;
    /// - zero (or no samples) → no correction;
    /// - beyond <see cref="MaxOffset"/>, or a trim covering all samples → corrupt.
    /// </summary>
    public static AudioPlacement Place(TimeSpan startOffset, int audioSamples, int sampleRate)
    {
        // Zero or negative rates would make the sample trim meaningless, so they are rejected
        // outright.
        if (sampleRate <= 0)
            throw new ArgumentOutOfRangeException(nameof(sampleRate));

        var ticks = startOffset.Ticks;
        if (ticks == 0 || audioSamples <= 0)
            return default;

        // Both limits are exclusive, so exactly ±5 s is still placed normally.
        if (ticks > MaxOffset.Ticks || ticks < -MaxOffset.Ticks)
            return new AudioPlacement(TimeSpan.Zero, 0, 0, true);

        if (ticks > 0)
            return new AudioPlacement(startOffset, ticks, 0, false);

        // Negative offset: trim the overhang. Rounded to whole samples so the
        // returned offset is exactly the trim applied.
        var trimSamples = (long)Math.Round(-ticks * (double)sampleRate / TimeSpan.TicksPerSecond);
        if (trimSamples == 0)
            return default;
        if (trimSamples >= audioSamples)
            return new AudioPlacement(TimeSpan.Zero, 0, 0, true);

        // Recomputed from the whole-sample count so the reported offset matches the trim exactly
        // instead of the raw sub-sample offset.
        var trimOffset = TimeSpan.FromTicks((long)Math.Round(trimSamples * (double)TimeSpan.TicksPerSecond / sampleRate));
        return new AudioPlacement(-trimOffset, 0, (int)trimSamples, false);
    }
}
