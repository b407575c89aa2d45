namespace VelviRo.Core.Audio;

/// <summary>
/// Mixes mic + system audio into a single PCM stream for transcription.
/// Both inputs and output are 16kHz mono float.
/// </summary>
public static class AudioMixer
{
    /// <summary>
    /// Mix two equal-length streams. Each sample is summed then soft-limited into (-1, 1).
    /// </summary>
    public static float[] MixEqualLength(ReadOnlySpan<float> mic, ReadOnlySpan<float> system)
    {
        // The length mismatch is rejected outright; use MixPadShorter when lengths may differ.
        if (mic.Length != system.Length)
            throw new ArgumentException($"Streams must be equal length (mic={mic.Length}, system={system.Length})");

        var mixed = new float[mic.Length];
        for (int i = 0; i < mic.Length; i++)
        {
            // Sum then normalize via tanh-like soft clamp to avoid hard clipping distortion.
            var sum = mic[i] + system[i];
            // s/(1+|s|) keeps output strictly inside (-1, 1) but also attenuates quiet input: 0.5
            // becomes 0.333 and 1.0 becomes 0.5.
            mixed[i] = sum / (1.0f + Math.Abs(sum)); // soft-limit
        }
        return mixed;
    }

    /// <summary>
    /// Mix two streams of potentially different lengths. The shorter is padded with silence.
    /// </summary>
    public static float[] MixPadShorter(ReadOnlySpan<float> mic, ReadOnlySpan<float> system)
    {
        var maxLen = Math.Max(mic.Length, system.Length);
        var mixed = new float[maxLen];
        for (int i = 0; i < maxLen; i++)
        {
            // Past the end of the shorter input it contributes 0, so the tail is the longer stream
            // alone, still soft-limited.
            var m = i < mic.Length ? mic[i] : 0f;
            var s = i < system.Length ? system[i] : 0f;
            var sum = m + s;
            mixed[i] = sum / (1.0f + Math.Abs(sum));
        }
        return mixed;
    }

    /// <summary>
    /// Mix with per-channel gain (0..1). Use when one channel is much quieter than the other
    /// (e.g. mic vs system on different output devices).
    /// </summary>
    public static float[] MixWithGains(ReadOnlySpan<float> mic, ReadOnlySpan<float> system, float micGain, float systemGain)
    {
        var maxLen = Math.Max(mic.Length, system.Length);
        var mixed = new float[maxLen];
        for (int i = 0; i < maxLen; i++)
        {
            // Gains are applied before summing and limiting; values outside 0..1 are not clamped.
            var m = (i < mic.Length ? mic[i] : 0f) * micGain;
            var s = (i < system.Length ? system[i] : 0f) * systemGain;
            var sum = m + s;
            mixed[i] = sum / (1.0f + Math.Abs(sum));
        }
        return mixed;
    }
}
