using NAudio.Wave;

namespace VelviRo.Core.Audio;

/// <summary>
/// Mixes a source of any channel count down to mono: each output sample is the average of one
/// frame's channels, so a louder channel cannot push the sum past full scale.
/// </summary>
internal sealed class ChannelAverageSampleProvider(ISampleProvider source) : ISampleProvider
{
    private readonly int _channels = source.WaveFormat.Channels;
    private float[] _frames = [];

    public WaveFormat WaveFormat { get; } = WaveFormat.CreateIeeeFloatWaveFormat(source.WaveFormat.SampleRate, 1);

    public int Read(float[] buffer, int offset, int count)
    {
        if (_frames.Length < count * _channels) _frames = new float[count * _channels];
        int frames = source.Read(_frames, 0, count * _channels) / _channels;
        for (int f = 0; f < frames; f++)
        {
            float sum = 0;
            for (int c = 0; c < _channels; c++) sum += _frames[f * _channels + c];
            buffer[offset + f] = sum / _channels;
        }
        return frames;
    }
}
