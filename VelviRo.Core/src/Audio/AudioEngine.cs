using NAudio.CoreAudioApi;
using NAudio.Wave;
using NAudio.Wave.SampleProviders;

namespace VelviRo.Core.Audio;

/// <summary>
/// Records one capture session at a time and converts it to 16 kHz mono floats; samples accumulate
/// until StopRecording returns and clears them.
/// </summary>
public sealed class AudioEngine : IDisposable
{
    // The capture pipeline targets 16 kHz mono regardless of the capture
    // device's native format.
    private const int TargetSampleRate = 16000;
    private const int TargetChannels = 1;

    /// <summary>
    /// Guarded by _samplesLock because capture callbacks add to it while StopRecording and Dispose
    /// snapshot or clear it.
    /// </summary>
    private List<float> _accumulatedSamples = [];
    private readonly object _samplesLock = new();
    /// <summary>
    /// Serialises feeding the buffered provider and reading the resampler chain, so callback reads
    /// and the final drain never interleave.
    /// </summary>
    private readonly object _pipelineLock = new();
    /// <summary>
    /// Reused across reads and only touched under _pipelineLock, so one buffer serves every
    /// callback without per-call allocation.
    /// </summary>
    private readonly float[] _readBuffer = new float[4096];

    private WasapiCapture? _capture;
    private WaveFormat? _captureFormat;
    private bool _isRecording;
    private bool _disposed;

    private BufferedWaveProvider? _bufferedProvider;
    private ISampleProvider? _resampledProvider;
    private ResampledCaptureReader? _reader;

    public event EventHandler<float>? AudioLevelChanged;
    public bool IsRecording => _isRecording;

    /// <summary>
    /// Throws InvalidOperationException when already recording; any other startup failure is
    /// wrapped in AudioEngineException after the capture objects are released.
    /// </summary>
    public void StartRecording()
    {
        ThrowIfDisposed();

        if (_isRecording)
        {
            throw new InvalidOperationException("Already recording.");
        }

        try
        {
            _capture = new WasapiCapture();
            _captureFormat = _capture.WaveFormat;
            // The shared-mode mix format usually arrives as WAVE_FORMAT_EXTENSIBLE; its float or
            // PCM subformat is read as the plain format with the same bytes, which the decode path
            // and the level meter below know.
            if (_captureFormat is WaveFormatExtensible extensible) _captureFormat = extensible.ToStandardWaveFormat();

            // A zero rate or channel count would make the 5-second buffer length zero and break
            // the channel and resampling choices.
            if (_captureFormat.SampleRate <= 0 || _captureFormat.Channels <= 0)
            {
                throw new AudioEngineException("Invalid capture format from device.");
            }

            // The capture format dictates the decode path.
            SetupResamplingPipeline(_captureFormat);

            lock (_samplesLock)
            {
                _accumulatedSamples.Clear();
                // 16000 × 1 × 60 = 960000 floats preallocated, about one minute, to limit list
                // regrowth during normal dictation.
                _accumulatedSamples.Capacity = TargetSampleRate * TargetChannels * 60; // ~1 minute initial capacity
            }

            // Handlers are attached before StartRecording so the first buffer the device delivers
            // is not missed.
            _capture.DataAvailable += OnDataAvailable;
            _capture.RecordingStopped += OnRecordingStopped;
            _capture.StartRecording();
            // Set only after StartRecording succeeds, so a failed start leaves IsRecording false.
            _isRecording = true;
        }
        catch (AudioEngineException)
        {
            // The engine's own refusals (format, encoding, bit depth) release the device too.
            CleanupCapture();
            throw;
        }
        catch (Exception ex)
        {
            CleanupCapture();
            throw new AudioEngineException($"Failed to start recording: {ex.Message}", ex);
        }
    }

    /// <summary>
    /// Returns null when not recording or when nothing was captured; otherwise returns the whole
    /// session and leaves the engine ready to start again.
    /// </summary>
    public float[]? StopRecording()
    {
        if (!_isRecording)
        {
            return null;
        }

        // Cleared first so any callback still in flight returns early instead of appending after
        // the snapshot.
        _isRecording = false;

        try
        {
            _capture?.StopRecording();
        }
        catch (Exception)
        {
            // Ignore exceptions during stop
        }

        // Drain the resampling pipeline so the final buffered frames (and the
        // resampler's remainder) reach _accumulatedSamples before we snapshot.
        DrainResamplingPipeline();

        float[] samples;
        lock (_samplesLock)
        {
            if (_accumulatedSamples.Count == 0)
            {
                CleanupCapture();
                return null;
            }

            // Copied out under the lock so the caller's array is independent of the reused list.
            samples = [.. _accumulatedSamples];
            _accumulatedSamples.Clear();
        }

        CleanupCapture();
        return samples;
    }

    /// <summary>
    /// Builds buffered → float → mono → 16 kHz; each stage is added only when the capture format
    /// needs it.
    /// </summary>
    private void SetupResamplingPipeline(WaveFormat captureFormat)
    {
        // 5 seconds of native-format buffering: generous but bounded per
        // session, and cheap to reallocate per recording.
        _bufferedProvider = new BufferedWaveProvider(captureFormat)
        {
            DiscardOnBufferOverflow = true,
            ReadFully = false,
            BufferLength = captureFormat.AverageBytesPerSecond * 5
        };

        ISampleProvider provider;
        if (captureFormat.Encoding == WaveFormatEncoding.IeeeFloat)
        {
            // Float capture converts straight to samples; integer PCM needs the bit-depth specific
            // provider below.
            provider = new WaveToSampleProvider(_bufferedProvider);
        }
        else if (captureFormat.Encoding == WaveFormatEncoding.Pcm)
        {
            provider = captureFormat.BitsPerSample switch
            {
                16 => new Pcm16BitToSampleProvider(_bufferedProvider),
                24 => new Pcm24BitToSampleProvider(_bufferedProvider),
                32 => new Pcm32BitToSampleProvider(_bufferedProvider),
                _ => throw new AudioEngineException($"Unsupported PCM bit depth: {captureFormat.BitsPerSample}")
            };
        }
        else
        {
            // Other encodings: let NAudio try — it either yields float samples
            // or fails, which is reported as an unsupported encoding.
            try
            {
                provider = new WaveToSampleProvider(_bufferedProvider);
            }
            catch
            {
                throw new AudioEngineException($"Unsupported capture encoding: {captureFormat.Encoding}");
            }
        }

        if (captureFormat.Channels == 2)
        {
            // Average channels (preserving loudness) rather than
            // summing, which would otherwise clip.
            provider = new StereoToMonoSampleProvider(provider)
            {
                LeftVolume = 0.5f,
                RightVolume = 0.5f
            };
        }
        else if (captureFormat.Channels > 2)
        {
            // StereoToMonoSampleProvider only accepts stereo input, so
            // multichannel capture is averaged down to mono instead.
            provider = new ChannelAverageSampleProvider(provider);
        }

        // At a native 16 kHz the resampler is skipped, so the provider output is passed through
        // unchanged.
        if (captureFormat.SampleRate != TargetSampleRate)
        {
            provider = new WdlResamplingSampleProvider(provider, TargetSampleRate);
        }

        _resampledProvider = provider;
        _reader = new ResampledCaptureReader(_bufferedProvider, provider);
    }

    /// <summary>
    /// Runs on the capture thread for each device buffer; empty buffers and late callbacks after
    /// stop are ignored.
    /// </summary>
    private void OnDataAvailable(object? sender, WaveInEventArgs e)
    {
        if (!_isRecording || e.BytesRecorded == 0)
        {
            return;
        }

        var format = _captureFormat!;

        // Calculate audio level from the device format (before resampling, since
        // resampling can alter the signal we're measuring).
        var level = CalculateAudioLevel(e.Buffer, e.BytesRecorded, format);
        AudioLevelChanged?.Invoke(this, level);

        // Feed the native-format bytes into the resampler. Must be fed in
        // device sample order, hence the lock around Add+Read together.
        lock (_pipelineLock)
        {
            _bufferedProvider?.AddSamples(e.Buffer, 0, e.BytesRecorded);
            ReadResampledSamplesLocked(drain: false);
        }
    }

    /// <summary>
    /// Caller must hold _pipelineLock. With drain true it also flushes whatever the resampler still
    /// holds once input has ended.
    /// </summary>
    private void ReadResampledSamplesLocked(bool drain)
    {
        var provider = _resampledProvider;
        var reader = _reader;
        if (provider == null || reader == null)
        {
            return;
        }

        var buffer = _readBuffer;

        while (true)
        {
            var read = drain ? reader!.ReadRemainder(buffer) : reader!.Read(buffer);
            if (read <= 0)
            {
                break;
            }

            // The sample lock is taken per chunk, not for the whole loop, so StopRecording's
            // snapshot never waits on a full drain.
            lock (_samplesLock)
            {
                for (var i = 0; i < read; i++)
                {
                    _accumulatedSamples.Add(buffer[i]);
                }
            }
        }
    }

    private void DrainResamplingPipeline()
    {
        lock (_pipelineLock)
        {
            ReadResampledSamplesLocked(drain: true);
        }
    }

    private void OnRecordingStopped(object? sender, StoppedEventArgs e)
    {
    }

    /// <summary>
    /// Returns RMS on the 0-1 scale of NormalizeLevel for 32-bit float and 16- or 32-bit PCM; every
    /// other format reads as 0.
    /// </summary>
    private static float CalculateAudioLevel(byte[] buffer, int bytesRecorded, WaveFormat format)
    {
        if (format.Encoding == WaveFormatEncoding.IeeeFloat && format.BitsPerSample == 32)
        {
            // 32-bit float samples
            double sumSquares = 0;
            int sampleCount = 0;

            var count = bytesRecorded / sizeof(float);
            for (var i = 0; i < count; i++)
            {
                var sample = BitConverter.ToSingle(buffer, i * sizeof(float));
                sumSquares += (double)sample * sample;
                sampleCount++;
            }

            if (sampleCount == 0)
            {
                return 0f;
            }

            var rms = (float)Math.Sqrt(sumSquares / sampleCount);
            return NormalizeLevel(rms);
        }
        else if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 16)
        {
            // 16-bit PCM samples
            double sumSquares = 0;
            int sampleCount = 0;

            var count = bytesRecorded / 2;
            for (var i = 0; i < count; i++)
            {
                // Divides by 32768 so -32768 maps to exactly -1.0 and the range stays within [-1,
                // 1).
                var sample = BitConverter.ToInt16(buffer, i * 2) / 32768.0;
                sumSquares += sample * sample;
                sampleCount++;
            }

            if (sampleCount == 0)
            {
                return 0f;
            }

            var rms = (float)Math.Sqrt(sumSquares / sampleCount);
            return NormalizeLevel(rms);
        }
        else if (format.Encoding == WaveFormatEncoding.Pcm && format.BitsPerSample == 32)
        {
            // 32-bit PCM samples
            double sumSquares = 0;
            int sampleCount = 0;

            var count = bytesRecorded / 4;
            for (var i = 0; i < count; i++)
            {
                var sample = BitConverter.ToInt32(buffer, i * 4) / 2147483648.0;
                sumSquares += sample * sample;
                sampleCount++;
            }

            if (sampleCount == 0)
            {
                return 0f;
            }

            var rms = (float)Math.Sqrt(sumSquares / sampleCount);
            return NormalizeLevel(rms);
        }

        // Unsupported format - return 0
        return 0f;
    }

    /// <summary>
    /// Normalizes RMS to 0-1 range using logarithmic scale.
    /// </summary>
    private static float NormalizeLevel(float rms)
    {
        // Maps -60 dBFS..0 dBFS onto 0..1; e.g. rms 0.1 gives 20·log10(0.1) = -20 dB, (−20+60)/60
        // ≈ 0.67. The 0.0001 floor keeps silence from giving log10(0).
        return Math.Clamp((20f * MathF.Log10(Math.Max(rms, 0.0001f)) + 60f) / 60f, 0f, 1f);
    }

    /// <summary>
    /// Safe to call repeatedly; unsubscribes before disposing so no callback reaches a nulled
    /// pipeline.
    /// </summary>
    private void CleanupCapture()
    {
        if (_capture is not null)
        {
            _capture.DataAvailable -= OnDataAvailable;
            _capture.RecordingStopped -= OnRecordingStopped;
            _capture.Dispose();
            _capture = null;
        }

        // Cleared under the pipeline lock so a callback mid-read finishes with the old objects
        // before they are dropped.
        lock (_pipelineLock)
        {
            _bufferedProvider = null;
            _resampledProvider = null;
            _reader = null;
        }

        _captureFormat = null;
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(AudioEngine));
        }
    }

    /// <summary>
    /// Idempotent; stops an active recording and discards any accumulated samples without returning
    /// them.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        if (_isRecording)
        {
            _isRecording = false;
            try
            {
                _capture?.StopRecording();
            }
            catch
            {
                // Ignore
            }
        }

        CleanupCapture();

        lock (_samplesLock)
        {
            _accumulatedSamples.Clear();
        }
    }
}

/// <summary>
/// Exception thrown when audio engine encounters an error.
/// </summary>
public class AudioEngineException : Exception
{
    public AudioEngineException(string message) : base(message) { }
    public AudioEngineException(string message, Exception innerException) : base(message, innerException) { }
}
