namespace VelviRo.Core.Audio;

/// <summary>
/// Speaker-independent input gain for the 16 kHz mono buffers handed to the
/// transcription engine.
/// </summary>
public static class LoudnessNormalizer
{
    private const int SampleRate = 16000;

    // 20 ms at 16 kHz.
    private const int FrameSamples = 320;

    /// <summary>Target RMS the buffer is scaled toward (~-22 dBFS).</summary>
    public const float TargetRms = 0.08f;

    /// <summary>Gain clamp: -12 dB..+22 dB.</summary>
    public const float MinGain = 0.25f;

    public const float MaxGain = 12.0f;

    /// <summary>Peak ceiling the gain never breaks — headroom so near-clipping inputs
    /// are not turned into hard-clipped inputs.</summary>
    public const float PeakCeiling = 0.95f;

    /// <summary>Below this peak a buffer is treated as digital silence and never
    /// amplified.</summary>
    public const float MinPeakForNormalization = 0.001f;

    /// <summary>
    /// Target RMS used only by <see cref="NormalizeForDictation"/>.
    /// </summary>
    public const float DictationTargetRms = 0.126f;

    public const float DictationPeakCeiling = 0.84f;

    /// <summary>
    /// Normalize the 16 kHz mono buffer toward <see cref="TargetRms"/> with the default
    /// clamp policy (gain in [<see cref="MinGain"/>, <see cref="MaxGain"/>], peak held
    /// under <see cref="PeakCeiling"/>).
    /// </summary>
    public static float[] Normalize(float[] samples)
    {
        if (samples is null || samples.Length == 0)
            return samples ?? [];

        double sumSq = 0;
        var peak = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            var s = (double)samples[i];
            sumSq += s * s;
            var a = Math.Abs(samples[i]);
            if (a > peak) peak = a;
        }

        // Very low peak = near-digital-silence: nothing worth scaling.
        if (peak < MinPeakForNormalization)
            return samples;

        var measuredRms = (float)Math.Sqrt(sumSq / samples.Length);
        return ApplyGain(samples, measuredRms, TargetRms, PeakCeiling);
    }

    /// <summary>
    /// Dictation normalization toward <see cref="DictationTargetRms"/>. Unlike
    /// <see cref="Normalize"/>, this scales <i>from the speech-active RMS</i>, not the
    /// whole-buffer RMS, so a long recording with a lot of silence is not
    /// under-amplified to where the speech itself is quiet. Digital silence
    /// (<c>peak &lt; MinPeakForNormalization</c>) is never amplified.
    /// </summary>
    public static float[] NormalizeForDictation(float[] samples)
    {
        if (samples is null || samples.Length == 0)
            return samples ?? [];

        var peak = Peak(samples);
        if (peak < MinPeakForNormalization)
            return samples;

        var speechRms = SpeechActiveRms(samples, peak);
        return ApplyGain(samples, speechRms, DictationTargetRms, DictationPeakCeiling);
    }

    private static float[] ApplyGain(float[] samples, float measuredRms, float targetRms, float peakCeiling)
    {
        // The 1e-6 floor keeps the division finite; MaxGain then clamps the result.
        var gain = targetRms / Math.Max(measuredRms, 1e-6f);
        gain = Math.Min(Math.Max(gain, MinGain), MaxGain);

        // Headroom is judged on the 99.5th-percentile peak, so a lone click does not cap the gain.
        var referencePeak = Math.Max(ComputePercentilePeak(samples, 0.995f), MinPeakForNormalization);
        // Example: a reference peak of 0.5 with gain 4 would reach 2.0, so the gain becomes 0.95 /
        // 0.5 = 1.9.
        if (referencePeak * gain > peakCeiling)
            gain = peakCeiling / referencePeak;

        // A gain within 1% of unity returns the input array itself, not a copy.
        if (Math.Abs(gain - 1f) < 0.01f)
            return samples;

        var result = new float[samples.Length];
        var upper = peakCeiling;
        var lower = -peakCeiling;
        // A hard clip at the ceiling is still needed, because the percentile peak lets the top
        // 0.5% of samples exceed it.
        for (var i = 0; i < samples.Length; i++)
        {
            var value = samples[i] * gain;
            if (value > upper)
                value = upper;
            else if (value < lower)
                value = lower;
            result[i] = value;
        }

        return result;
    }

    /// <summary>
    /// RMS over the 20 ms frames whose own RMS reaches 12% of <paramref name="peak"/>
    /// (at least 0.01); the whole-buffer RMS when no frame does or the buffer is
    /// shorter than one frame.
    /// </summary>
    public static float SpeechActiveRms(float[] samples, float peak)
    {
        if (samples is null || samples.Length < FrameSamples)
            return WholeBufferRms(samples);

        // This is the same floor as SpeechActiveSeconds and SpeechBurstDetector; keep them in
        // step.
        var energyFloor = Math.Max(0.01f, peak * 0.12f);
        double sumSq = 0;
        var activeFrames = 0;
        // A partial last frame is ignored.
        for (var offset = 0; offset + FrameSamples <= samples.Length; offset += FrameSamples)
        {
            var rms = FrameRms(samples, offset);
            if (rms >= energyFloor)
            {
                sumSq += (double)rms * rms;
                activeFrames++;
            }
        }

        if (activeFrames == 0)
            return WholeBufferRms(samples);

        return (float)Math.Sqrt(sumSq / activeFrames);
    }

    /// <summary>
    /// Seconds of speech-active 20 ms frames (same floor as <see cref="SpeechActiveRms"/>).
    /// A buffer shorter than one frame counts whole.
    /// </summary>
    public static double SpeechActiveSeconds(float[] samples)
    {
        if (samples is null || samples.Length == 0)
            return 0;

        if (samples.Length < FrameSamples)
            return samples.Length / (double)SampleRate;

        var energyFloor = Math.Max(0.01f, Peak(samples) * 0.12f);
        var activeFrames = 0;
        for (var offset = 0; offset + FrameSamples <= samples.Length; offset += FrameSamples)
        {
            if (FrameRms(samples, offset) >= energyFloor)
                activeFrames++;
        }

        return activeFrames * FrameSamples / (double)SampleRate;
    }

    /// <summary>
    /// Cuts the quiet frames before the first frame that reaches the speech floor,
    /// keeping <paramref name="leadPadSeconds"/> of audio ahead of it.
    /// </summary>
    public static float[] TrimLeadingSilence(float[] samples, float leadPadSeconds = 0.2f)
    {
        if (samples is null || samples.Length < 2 * FrameSamples)
            return samples ?? [];

        var peak = Peak(samples);
        if (peak < MinPeakForNormalization)
            return samples;

        // This uses a different floor from the speech-activity methods: the peak times TargetRms
        // (0.08), with a minimum of 0.003.
        var threshold = Math.Max(0.003f, peak * TargetRms);
        var firstSpeechFrame = -1;
        for (int offset = 0, frame = 0; offset + FrameSamples <= samples.Length; offset += FrameSamples, frame++)
        {
            if (FrameRms(samples, offset) >= threshold)
            {
                firstSpeechFrame = frame;
                break;
            }
        }

        // Speech in frame 0, or no frame at the threshold, leaves the buffer untouched.
        if (firstSpeechFrame <= 0)
            return samples;

        var padSamples = (int)(leadPadSeconds * SampleRate);
        // Example: speech at frame 50 starts at sample 16000; a 0.2 s pad is 3200 samples, so
        // 12800 samples are cut.
        var cut = Math.Max(0, firstSpeechFrame * FrameSamples - padSamples);
        if (cut <= 0)
            return samples;

        var trimmed = new float[samples.Length - cut];
        Array.Copy(samples, cut, trimmed, 0, trimmed.Length);
        return trimmed;
    }

    private static float Peak(float[] samples)
    {
        var peak = 0f;
        for (var i = 0; i < samples.Length; i++)
        {
            var a = Math.Abs(samples[i]);
            if (a > peak) peak = a;
        }
        return peak;
    }

    private static float WholeBufferRms(float[] samples)
    {
        if (samples is null || samples.Length == 0)
            return 0f;

        double sumSq = 0;
        for (var i = 0; i < samples.Length; i++)
            sumSq += samples[i] * (double)samples[i];
        return (float)Math.Sqrt(sumSq / samples.Length);
    }

    private static float FrameRms(float[] samples, int offset)
    {
        double sumSq = 0;
        for (var i = offset; i < offset + FrameSamples; i++)
            sumSq += samples[i] * (double)samples[i];
        return (float)Math.Sqrt(sumSq / FrameSamples);
    }

    /// <summary>
    /// Approximate <paramref name="percentile"/> of the absolute sample values, from a
    /// 64-bin histogram over [0, 1]; returns the upper edge of the bin reached.
    /// </summary>
    public static float ComputePercentilePeak(float[] samples, float percentile)
    {
        Span<int> histogram = stackalloc int[64];
        for (var i = 0; i < samples.Length; i++)
        {
            var magnitude = Math.Min(Math.Abs(samples[i]), 1f);
            // A magnitude of exactly 1.0 would index 64, so it is clamped into the last bin.
            histogram[Math.Min(63, (int)(magnitude * 64f))]++;
        }

        // An empty buffer gives a target of 0, so bin 0 is hit at once and the result is 1/64.
        var target = (int)Math.Round((double)(samples.Length * percentile));
        var cumulative = 0;
        for (var bin = 0; bin < 64; bin++)
        {
            cumulative += histogram[bin];
            if (cumulative >= target)
                return (bin + 1) / 64f;
        }

        return 1f;
    }
}
