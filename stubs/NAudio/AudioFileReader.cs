// Stand-in for NAudio's AudioFileReader, which ships only in the NAudio meta-package (that one
// needs NAudio.WinForms, which no registry here serves). It opens a .wav file with WaveFileReader
// and anything else with Media Foundation, and delivers IEEE float samples.
namespace NAudio.Wave;

public sealed class AudioFileReader : WaveStream, ISampleProvider
{
    private readonly WaveStream _source;
    private readonly ISampleProvider _samples;
    private readonly WaveFormat _format;
    private readonly int _sourceBytesPerSample;

    public AudioFileReader(string fileName)
    {
        _source = fileName.EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
            ? new WaveFileReader(fileName)
            : new MediaFoundationReader(fileName);
        _samples = _source.ToSampleProvider();
        _format = _samples.WaveFormat;
        _sourceBytesPerSample = Math.Max(1, _source.WaveFormat.BitsPerSample / 8);
    }

    public override WaveFormat WaveFormat => _format;

    /// <summary>Length in bytes of the float output.</summary>
    public override long Length => _source.Length / _sourceBytesPerSample * 4;

    public override long Position
    {
        get => _source.Position / _sourceBytesPerSample * 4;
        set => _source.Position = value / 4 * _sourceBytesPerSample;
    }

    public int Read(float[] buffer, int offset, int count) => _samples.Read(buffer, offset, count);

    public override int Read(byte[] buffer, int offset, int count)
    {
        var floats = new float[count / 4];
        int read = _samples.Read(floats, 0, floats.Length);
        Buffer.BlockCopy(floats, 0, buffer, offset, read * 4);
        return read * 4;
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _source.Dispose();
        base.Dispose(disposing);
    }
}
