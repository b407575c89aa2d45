using NAudio.Wave;

namespace VelviRo.Core.Audio;

/// <summary>Writes a call's audio to disk.</summary>
public static class CallAudioRecorder
{
    public const int SampleRate = 16_000;

    /// <summary>Writes 16 kHz mono samples as a 16-bit PCM WAV file, clamped to [-1, 1].</summary>
    public static void WriteWav(string path, float[] samples)
    {
        using var writer = new WaveFileWriter(path, new WaveFormat(SampleRate, 16, 1));
        foreach (var sample in samples) writer.WriteSample(Math.Clamp(sample, -1f, 1f));
    }
}
