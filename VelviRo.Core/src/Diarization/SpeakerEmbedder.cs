using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace VelviRo.Core.Diarization;

/// <summary>
/// Computes speaker embeddings with an ONNX embedding model whose input is a
/// precomputed <c>[1, frames, 80]</c> log-mel filterbank built by
/// <see cref="ComputeLogMelSpectrogram"/>.
/// </summary>
/// <remarks>
/// <para>
/// For each speech segment:
///
/// 1. Extract the segment's audio samples (the middle 3 s for longer segments)
/// 2. Compute a 16 kHz mono log-mel spectrogram (80 bins, 160 hop, 400 window,
///    512 FFT points, pre-emphasis, Hamming window) with per-bin mean removal (CMN)
/// 3. Run the features through the embedding ONNX model
/// 4. L2-normalize the output embedding vector
/// </para>
/// <para>
/// The Hamming window, the mel filterbank and the FFT are computed in this file.
/// </para>
/// </remarks>
public sealed class SpeakerEmbedder : IDisposable
{
    private readonly InferenceSession _session;

    /// <summary>Dimension of the L2-normalized speaker embedding model.</summary>
    public const int EmbeddingDimension = 256;

    private const int SampleRate = 16000;
    private const int NFFT = 512;
    private const int HopLength = 160; // 10 ms
    private const int NMels = 80;
    private const int WindowLength = 400; // 25 ms

    private const float PreEmphasisCoeff = 0.97f;
    private const float Int16ScaleFactor = 32768f; // scales float audio to the int16 range

    // Longer segments are embedded from their middle 3 s window only.
    private const int MaxEmbeddingSeconds = 3;

    // Lazily built deterministic DSP constants
    private float[]? _hammingWindow;
    private float[]? _melFilterbank;
    // Cached name of the model's input.
    private string? _inputName;

    /// <summary>Wraps an already-created ONNX inference session.</summary>
    public SpeakerEmbedder(InferenceSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    /// <summary>Creates an embedder from a downloaded .onnx embedding model,
    /// using DirectML when it is available.</summary>
    public SpeakerEmbedder(string modelPath)
    {
        using var options = new SessionOptions();
        // Leaves one core free, with at least 1 and at most 16 threads; for example, 8 cores give
        // 7.
        options.IntraOpNumThreads = Math.Clamp(Environment.ProcessorCount - 1, 1, 16);
        try
        {
            // If adding DirectML throws, the options keep the default CPU provider and session
            // creation still goes ahead.
            options.AppendExecutionProvider_DML(0);
        }
        catch (Exception)
        {
            // DirectML unavailable — stay on the CPU provider.
        }
        _session = new InferenceSession(modelPath, options);
    }

    /// <summary>
    /// Extracts speaker embeddings for each segment, in input order, preserving the
    /// original start/end times for clustering. Segments too short to embed are skipped.
    /// </summary>
    public Task<IReadOnlyList<SpeakerEmbedding>> ExtractEmbeddingsAsync(
        float[] audioBuffer,
        IReadOnlyList<SpeechSegment> segments,
        Action<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // The CPU-bound feature and ONNX work runs on the thread pool; a token already cancelled
        // stops the task before it starts.
        return Task.Run<IReadOnlyList<SpeakerEmbedding>>(
            () => ExtractEmbeddings(audioBuffer, segments, progress, cancellationToken), cancellationToken);
    }

    private IReadOnlyList<SpeakerEmbedding> ExtractEmbeddings(
        float[] audioBuffer,
        IReadOnlyList<SpeechSegment> segments,
        Action<double>? progress,
        CancellationToken cancellationToken)
    {
        if (segments.Count == 0)
            return Array.Empty<SpeakerEmbedding>();

        var results = new List<SpeakerEmbedding>();
        // 3 s at 16 kHz gives 48000 samples.
        int maxWindowSamples = MaxEmbeddingSeconds * SampleRate;

        for (int i = 0; i < segments.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var seg = segments[i];
            // Seconds are truncated to sample indices and clamped to the buffer, so segments past
            // the end are shortened or skipped.
            int startSample = Math.Max(0, (int)(seg.StartTime * SampleRate));
            int endSample = Math.Min(audioBuffer.Length, (int)(seg.EndTime * SampleRate));
            if (endSample <= startSample)
                continue;

            // Embed only the 3 s window around the middle of the segment.
            int windowStart = startSample;
            int windowEnd = endSample;
            if (windowEnd - windowStart > maxWindowSamples)
            {
                // Centres the window: a segment covering samples 0 to 160000 gives a window of
                // 56000 to 104000.
                windowStart = (windowStart + windowEnd) / 2 - maxWindowSamples / 2;
                windowEnd = windowStart + maxWindowSamples;
            }

            var features = new float[windowEnd - windowStart];
            Array.Copy(audioBuffer, windowStart, features, 0, features.Length);

            var logMel = ComputeLogMelSpectrogram(features);
            // Windows shorter than 400 samples (25 ms) yield null and get no embedding.
            if (logMel == null || logMel.Length == 0)
                continue;

            // The features are row-major [frames × 80], so integer division recovers the frame
            // count.
            int numFrames = logMel.Length / NMels;
            var rawEmbedding = ExtractSingleEmbedding(logMel, numFrames);
            var normalized = L2Normalize(rawEmbedding);

            // The index stored is the position in the input list, so skipped segments leave gaps
            // and callers map back by this index.
            results.Add(new SpeakerEmbedding(i, seg.StartTime, seg.EndTime, normalized));

            // Skipped segments send no progress, so the value can jump by more than one step.
            if (progress != null)
                progress((double)(i + 1) / segments.Count);
        }
        return results;
    }

    /// <summary>
    /// Only the model's first input is used; the name is looked up once and cached.
    /// </summary>
    private string InputName => _inputName ??= _session.InputMetadata.Keys.First();

    private float[] ExtractSingleEmbedding(float[] features, int numFrames)
    {
        var tensor = new DenseTensor<float>(features, new[] { 1, numFrames, NMels });
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor(InputName, tensor)
        };

        using var results = _session.Run(inputs);
        // Only the first output is read; a model with no outputs reaches the throw below.
        foreach (var result in results)
        {
            var output = result.AsTensor<float>();
            var array = new float[output.Length];
            int i = 0;
            foreach (var f in output)
                array[i++] = f;
            return array;
        }
        throw new InvalidOperationException("Speaker embedding model produced no output.");
    }

    /// <summary>
    /// Computes a 16 kHz mono log-mel spectrogram with 80 bins, 160 hop, and 400-sample
    /// windows: int16 scaling, pre-emphasis, Hamming window, 512-point FFT, power spectrum,
    /// 80-mel triangle filterbank, log, and per-bin feature mean removal. Returns a row-major
    /// [numFrames * 80] array, or null if the input is too short.
    /// </summary>
    private float[]? ComputeLogMelSpectrogram(float[] audio)
    {
        if (audio.Length < WindowLength)
            return null;

        // Scaling to the int16 range before pre-emphasis and the log gives features on the scale
        // that range implies.
        var scaled = new float[audio.Length];
        for (int i = 0; i < audio.Length; i++)
            scaled[i] = audio[i] * Int16ScaleFactor;

        var emphasized = new float[scaled.Length];
        // The first sample has no predecessor, so it passes through unchanged.
        emphasized[0] = scaled[0];
        for (int i = 1; i < scaled.Length; i++)
            emphasized[i] = scaled[i] - PreEmphasisCoeff * scaled[i - 1];

        int frameLength = WindowLength;
        int frameShift = HopLength;

        // For 48000 samples: (48000 − 400) / 160 + 1 = 298 frames. The result is at least 1,
        // though the length check above already ensures one full frame.
        int numFrames = Math.Max(1, (emphasized.Length - frameLength) / frameShift + 1);
        int numFreqBins = NFFT / 2 + 1;

        var window = GetHammingWindow();
        var melFilterbank = GetMelFilterbank();

        var logMel = new float[numFrames * NMels];
        var paddedFrame = new float[NFFT];
        var powerSpectrum = new float[numFreqBins];
        var melEnergies = new float[NMels];

        for (int frame = 0; frame < numFrames; frame++)
        {
            int frameStart = frame * frameShift;
            // Frames always fit fully here, but the minimum keeps the read inside the buffer.
            int available = Math.Min(frameLength, emphasized.Length - frameStart);

            // Clearing matters: samples 400 to 511 must stay zero as FFT padding, and the buffer
            // is reused across frames.
            System.Array.Clear(paddedFrame, 0, paddedFrame.Length);
            for (int i = 0; i < available; i++)
            {
                paddedFrame[i] = emphasized[frameStart + i] * window[i];
            }

            ComputePowerSpectrum(paddedFrame, powerSpectrum, numFreqBins);

            for (int bin = 0; bin < NMels; bin++)
            {
                float energy = 0;
                int offset = bin * numFreqBins;
                for (int s = 0; s < numFreqBins; s++)
                {
                    energy += melFilterbank[offset + s] * powerSpectrum[s];
                }
                melEnergies[bin] = energy;
            }

            int targetOffset = frame * NMels;
            for (int bin = 0; bin < NMels; bin++)
            {
                // Floor the energy at 1e-10 before taking the log.
                logMel[targetOffset + bin] = MathF.Log(MathF.Max(melEnergies[bin], 1e-10f));
            }
        }

        // Removing the per-bin mean over this window makes the features independent of constant
        // channel gain.
        ApplyCMN(logMel, numFrames, NMels);
        return logMel;
    }

    private static void ComputePowerSpectrum(float[] frame, float[] powerSpectrum, int halfFFT)
    {
        // Radix-2 Cooley-Tukey FFT; NFFT (512) is a power of two.
        int n = frame.Length;
        var real = new double[n];
        var imag = new double[n];
        for (int i = 0; i < n; i++)
            real[i] = frame[i];

        // bit-reversal permutation
        for (int i = 1, j = 0; i < n; i++)
        {
            // Standard in-place bit-reversal counter: j is i with its bits reversed over log2(n)
            // bits.
            int bit = n >> 1;
            for (; (j & bit) != 0; bit >>= 1)
                j ^= bit;
            j ^= bit;
            if (i < j)
            {
                (real[i], real[j]) = (real[j], real[i]);
                (imag[i], imag[j]) = (imag[j], imag[i]);
            }
        }

        for (int len = 2; len <= n; len <<= 1)
        {
            // Negative angle gives the forward transform; each stage doubles the butterfly span.
            double theta = -2.0 * Math.PI / len;
            double wcos = Math.Cos(theta);
            double wsin = Math.Sin(theta);
            for (int i = 0; i < n; i += len)
            {
                double curReal = 1.0, curImag = 0.0;
                for (int k = 0; k < len / 2; k++)
                {
                    int a = i + k, b = i + k + len / 2;
                    double uReal = real[b] * curReal - imag[b] * curImag;
                    double uImag = real[b] * curImag + imag[b] * curReal;
                    real[b] = real[a] - uReal;
                    imag[b] = imag[a] - uImag;
                    real[a] += uReal;
                    imag[a] += uImag;

                    // The twiddle factor is advanced by complex multiplication instead of calling
                    // cos/sin for each k.
                    double nextReal = curReal * wcos - curImag * wsin;
                    curImag = curReal * wsin + curImag * wcos;
                    curReal = nextReal;
                }
            }
        }

        // Only bins 0 to 256 are kept; for real input the upper half mirrors them.
        for (int i = 0; i < halfFFT; i++)
        {
            powerSpectrum[i] = (float)(real[i] * real[i] + imag[i] * imag[i]);
        }
    }

    private static void ApplyCMN(float[] features, int numFrames, int numBins)
    {
        for (int bin = 0; bin < numBins; bin++)
        {
            float sum = 0;
            for (int t = 0; t < numFrames; t++)
            {
                sum += features[t * numBins + bin];
            }
            // numFrames is always at least 1 here, so the division cannot be by zero.
            float mean = sum / numFrames;
            for (int t = 0; t < numFrames; t++)
            {
                features[t * numBins + bin] -= mean;
            }
        }
    }

    // ---- Deterministic DSP constants (Hamming window + 80 x 257 mel filterbank) ----

    private float[] GetMelFilterbank() => _melFilterbank ?? (_melFilterbank = CreateMelFilterbank());

    /// <summary>
    /// Builds the 80 x 257 row-major mel filterbank matrix that converts the power
    /// spectrum into mel energies. The values depend only on DSP constants (16 kHz
    /// sample rate, 512-point FFT, a 20 Hz lower bound, and the 8 kHz upper bound).
    /// </summary>
    private static float[] CreateMelFilterbank()
    {
        int numFreqBins = NFFT / 2 + 1;   // 257
        float binWidthHz = (float)SampleRate / NFFT; // 31.25 Hz per bin
        float lowFreqHz = 20f;
        float highFreqHz = SampleRate / 2f;

        float melMin = HzToMel(lowFreqHz);
        float melMax = HzToMel(highFreqHz);
        // 80 triangles need 82 equally spaced mel edges, so the range is split into 81 steps.
        float melDelta = (melMax - melMin) / (NMels + 1);

        var melEdges = new float[NMels + 2];
        for (int i = 0; i < NMels + 2; i++)
            melEdges[i] = melMin + i * melDelta;

        var filterbank = new float[NMels * numFreqBins];

        for (int bin = 0; bin < NMels; bin++)
        {
            // These edges are mel values, not Hz; they are compared against HzToMel of each bin.
            float leftHz = melEdges[bin];
            float centerHz = melEdges[bin + 1];
            float rightHz = melEdges[bin + 2];

            for (int spec = 0; spec < numFreqBins; spec++)
            {
                float freqHz = spec * binWidthHz;
                float mel = HzToMel(freqHz);

                // Bins at or outside the triangle edges stay zero, and bin 0 (0 Hz) lies below the
                // 20 Hz lower edge.
                if (mel <= leftHz || mel >= rightHz)
                    continue;

                float weight;
                if (mel <= centerHz)
                    weight = (mel - leftHz) / (centerHz - leftHz);
                else
                    weight = (rightHz - mel) / (rightHz - centerHz);

                filterbank[bin * numFreqBins + spec] = weight;
            }
        }

        return filterbank;
    }

    /// <summary>
    /// Natural-log mel scale: 1127 · ln(1 + f/700), so 700 Hz maps to about 781 mel.
    /// </summary>
    private static float HzToMel(float hz) => 1127.0f * MathF.Log(1.0f + hz / 700.0f);

    private float[] GetHammingWindow() => _hammingWindow ?? (_hammingWindow = CreateHammingWindow());

    /// <summary>
    /// Deterministic symmetric Hamming window over <see cref="WindowLength"/> samples.
    /// </summary>
    private static float[] CreateHammingWindow()
    {
        var window = new float[WindowLength];
        // W(n) = 0.54 − (1 − 0.54)·cos(2πn/(N−1)).
        for (int i = 0; i < WindowLength; i++)
            window[i] = 0.54f - 0.46f * MathF.Cos(6.2831855f * i / (WindowLength - 1));
        return window;
    }

    internal static float[] L2Normalize(float[] vector)
    {
        float norm = 0;
        for (int i = 0; i < vector.Length; i++)
            norm += vector[i] * vector[i];
        norm = MathF.Sqrt(norm);
        // A zero vector has no direction, so it is returned as-is, not divided by zero.
        if (norm <= 0)
            return vector;

        var normalized = new float[vector.Length];
        for (int i = 0; i < vector.Length; i++)
            normalized[i] = vector[i] / norm;
        return normalized;
    }

    /// <summary>Releases the ONNX session resources held by the embedder.</summary>
    public void Dispose()
    {
        _session.Dispose();
    }
}
