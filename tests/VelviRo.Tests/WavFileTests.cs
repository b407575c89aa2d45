/*
 * Checks the WAV writers and readers. Call audio beyond ±1 is clamped on write, the retry-clip
 * decoder trusts the header's format tag over its channel count, and six-channel audio is mixed to
 * mono.
 */
using NAudio.Wave;
using VelviRo.Core.Audio;
using Xunit;

namespace VelviRo.Tests;

public class WavFileTests
{
    [Fact]
    public void CallAudioPastFullScaleIsClampedWhenWritten()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("velviro-wav").FullName, "call.wav");
        CallAudioRecorder.WriteWav(path, [1.5f, -2f, 0.5f]);

        using var reader = new WaveFileReader(path);
        var frame = reader.ReadNextSampleFrame()[0];
        Assert.True(frame > 0.99f, $"1.5 was written as {frame}");
        Assert.True(reader.ReadNextSampleFrame()[0] < -0.99f);
    }

    [Fact]
    public void RetryClipHeaderIsReadByItsFormatTagNotItsChannelCount()
    {
        var stereo = DictationRetryStore.EncodeWav([0.25f, -0.25f]);
        // Byte 22 of the standard WAV header is the channel count. Set to 2, the clip still
        // decodes to its two samples.
        stereo[22] = 2;
        var floatTagged = DictationRetryStore.EncodeWav([0.25f]);
        // Byte 20 is the format tag, and changing it makes the decoder refuse the clip.
        floatTagged[20] = 3;

        Assert.Equal(2, DictationRetryStore.DecodeWav(stereo)?.Length);
        Assert.Null(DictationRetryStore.DecodeWav(floatTagged));
    }

    [Fact]
    public async Task SixChannelAudioIsMixedDownWithItsCentreChannel()
    {
        var path = Path.Combine(Directory.CreateTempSubdirectory("velviro-wav").FullName, "film.wav");
        using (var writer = new WaveFileWriter(path, WaveFormat.CreateIeeeFloatWaveFormat(16000, 6)))
            for (var i = 0; i < 16000; i++)
                writer.WriteSamples([0, 0, 0.6f * MathF.Sin(i * 0.1f), 0, 0, 0], 0, 6);

        var mono = await AudioFileProcessor.ExtractAudioAsync(path);

        Assert.Equal(16000, mono.Length);
        // Only the third channel carries a 0.6 sine, so a peak of 0.1 is that channel divided over
        // all six.
        Assert.Equal(0.1f, mono.Max(), 2);
    }
}
