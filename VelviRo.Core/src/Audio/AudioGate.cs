namespace VelviRo.Core.Audio;

/// <summary>
/// Signal gate for near-silent stretches of audio before transcription.
/// Thresholds are RMS amplitudes of 16 kHz mono float samples.
/// </summary>
public static class AudioGate
{
    /// <summary>Segment gate (import-file / diarization segments).</summary>
    public const float SegmentMinRms = 0.005f;

    /// <summary>Chunk gap-fill gate.</summary>
    public const float GapFillChunkMinRms = 0.008f;

    /// <summary>
    /// Root-mean-square amplitude of <paramref name="samples"/>; 0 for an empty span.
    /// </summary>
    public static float Rms(ReadOnlySpan<float> samples)
    {
        // Empty input returns 0 so callers gating on a minimum treat it as silent rather than
        // dividing by zero.
        if (samples.Length == 0)
            return 0f;
        // Accumulates in double so long spans keep precision before the final float cast.
        double sum = 0;
        for (int i = 0; i < samples.Length; i++)
            sum += (double)samples[i] * samples[i];
        return (float)Math.Sqrt(sum / samples.Length);
    }
}
