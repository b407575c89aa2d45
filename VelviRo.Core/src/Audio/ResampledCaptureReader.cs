using NAudio.Wave;
using NAudio.Dsp;

namespace VelviRo.Core.Audio;

/// <summary>
/// Reads the resampled capture chain in small fixed steps, and only once the buffered
/// input holds enough frames for a whole step. Without resampling, reads pass straight
/// through.
/// </summary>
internal sealed class ResampledCaptureReader
{
    internal const int SamplesPerRead = 80;
    private const int ResamplerMargin = 5;

    private readonly BufferedWaveProvider _buffered;
    private readonly ISampleProvider _chain;
    private readonly int _bytesPerRead;
    /// <summary>
    /// Upper bound on what <see cref="WaitingSeconds"/> reports.
    /// </summary>
    internal const double MaxWaitingSeconds = 0.01;

    public ResampledCaptureReader(BufferedWaveProvider buffered, ISampleProvider chain)
    {
        _buffered = buffered ?? throw new ArgumentNullException(nameof(buffered));
        _chain = chain ?? throw new ArgumentNullException(nameof(chain));
        var inputRate = buffered.WaveFormat.SampleRate;
        var outputRate = chain.WaveFormat.SampleRate;
        // A zero step size marks the pass-through path in Read.
        _bytesPerRead = inputRate == outputRate
            ? 0
            : InputFramesPerRead(inputRate, outputRate) * buffered.WaveFormat.BlockAlign;
    }

    /// <summary>
    /// Example: 48 kHz to 16 kHz needs ceil(80 * 3) + 5 = 245 input frames per 80-sample step.
    /// </summary>
    internal static int InputFramesPerRead(int inputRate, int outputRate) =>
        (int)Math.Ceiling(SamplesPerRead * (double)inputRate / outputRate) + ResamplerMargin;

    public int Read(float[] buffer)
    {
        if (_bytesPerRead == 0)
            return _chain.Read(buffer, 0, buffer.Length);
        // Returning 0 here means "wait"; ReadRemainder drains whatever is left without this check.
        if (_buffered.BufferedBytes < _bytesPerRead)
            return 0;
        return _chain.Read(buffer, 0, Math.Min(SamplesPerRead, buffer.Length));
    }

    public int ReadRemainder(float[] buffer) => _chain.Read(buffer, 0, buffer.Length);

    internal static double WaitingSeconds(
        long framesIn,
        int inputRate,
        long samplesOut,
        int outputRate)
    {
        if (inputRate <= 0 || outputRate <= 0)
            return 0;
        // The difference between input and output time, clamped to 0..10 ms, so a negative lag
        // reads as zero.
        return Math.Clamp(
            framesIn / (double)inputRate - samplesOut / (double)outputRate,
            0,
            MaxWaitingSeconds);
    }
}
