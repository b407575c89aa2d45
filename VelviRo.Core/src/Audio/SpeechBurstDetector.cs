namespace VelviRo.Core.Audio;

/// <summary>
/// Locates speech bursts within a mono 16 kHz PCM buffer by thresholding
/// short-term RMS energy at 20 ms / 320-sample frame granularity.
///
/// <para>A burst is a run of frames whose RMS is at or above a fixed
/// relative floor (<c>0.12 * peak in buffer</c>, floor 0.01). Active frames
/// separated by a gap shorter than the minimum gap are merged into one
/// burst, and bursts shorter than the minimum burst length are dropped.</para>
/// </summary>
public static class SpeechBurstDetector
{
    private const int SampleRate = 16000;
    private const int FrameSamples = 320;

    /// <summary>Merge adjacent active runs separated by less than this.</summary>
    public const double DefaultMinGapSeconds = 0.8;

    /// <summary>Drop active runs shorter than this.</summary>
    public const double DefaultMinBurstSeconds = 0.25;

    public readonly record struct Burst(TimeSpan Start, TimeSpan End)
    {
        public TimeSpan Duration => End - Start;
        public TimeSpan Midpoint => Start + Duration / 2;
    }

    public static IReadOnlyList<Burst> Detect(
        float[] samples,
        double minGapSeconds = DefaultMinGapSeconds,
        double minBurstSeconds = DefaultMinBurstSeconds)
    {
        if (samples is null || samples.Length < FrameSamples)
            return [];

        var peak = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            var a = Math.Abs(samples[i]);
            if (a > peak) peak = a;
        }
        if (peak < 0.001f)
            return [];

        var energyFloor = Math.Max(0.01f, peak * 0.12f);
        var frameCount = samples.Length / FrameSamples;
        var active = new bool[frameCount];
        for (var frame = 0; frame < frameCount; frame++)
            active[frame] = FrameRms(samples, frame * FrameSamples) >= energyFloor;

        // There are 50 frames per second, so the 0.8 s default gap is 40 frames.
        var minGapFrames = Math.Max(1, (int)Math.Round(minGapSeconds * (SampleRate / FrameSamples)));
        var minBurstFrames = Math.Max(1, (int)Math.Round(minBurstSeconds * (SampleRate / FrameSamples)));
        var bursts = new List<Burst>();

        var runStart = -1;
        var lastActive = -1;
        for (var frame = 0; frame < frameCount; frame++)
        {
            if (active[frame])
            {
                if (runStart < 0) runStart = frame;
                lastActive = frame;
                continue;
            }

            // The gap is measured from the last active frame; a trailing gap shorter than the
            // minimum leaves the run open until the end.
            if (runStart >= 0 && frame - lastActive >= minGapFrames)
            {
                Close(bursts, runStart, lastActive, minBurstFrames);
                runStart = -1;
            }
        }
        if (runStart >= 0)
            Close(bursts, runStart, lastActive, minBurstFrames);

        return bursts;
    }

    private static void Close(List<Burst> bursts, int startFrame, int lastActiveFrame, int minBurstFrames)
    {
        if (lastActiveFrame - startFrame + 1 < minBurstFrames)
            return;
        var start = TimeSpan.FromSeconds(startFrame * FrameSamples / (double)SampleRate);
        // The end time is exclusive: it is the end of the last active frame.
        var end = TimeSpan.FromSeconds((lastActiveFrame + 1) * FrameSamples / (double)SampleRate);
        bursts.Add(new Burst(start, end));
    }

    private static float FrameRms(float[] samples, int offset)
    {
        double sumSq = 0;
        for (var i = offset; i < offset + FrameSamples; i++)
            sumSq += samples[i] * (double)samples[i];
        return (float)Math.Sqrt(sumSq / FrameSamples);
    }
}
