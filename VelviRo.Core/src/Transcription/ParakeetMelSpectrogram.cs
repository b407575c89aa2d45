namespace VelviRo.Core.Transcription;

/// <summary>
/// Mel spectrogram computation for Parakeet CTC ASR models.
/// Features: 16kHz, 128 mel bins, NFFT=512, hop=160 (10ms), window=400 (25ms).
/// </summary>
public sealed class ParakeetMelSpectrogram
{
    private const int NumMels = 128;
    private const int NFft = 512;
    private const int HopLength = 160;
    private const int WindowLength = 400;
    private const int SampleRate = 16000;
    private const int HalfFft = NFft / 2 + 1;
    private readonly float[] _hannWindow;
    private readonly float[] _melFilterbank;
    private readonly float[] _cosTable;
    private readonly float[] _sinTable;

    public ParakeetMelSpectrogram()
    {
        _hannWindow = CreateHannWindow(WindowLength);
        _melFilterbank = CreateMelFilterbank(NumMels, NFft, SampleRate);
        (_cosTable, _sinTable) = PrecomputeTwiddleFactors(NFft, HalfFft);
    }

    /// <summary>
    /// Compute mel spectrogram for the full audio buffer.
    /// Pads audio with 2 seconds of trailing silence.
    /// </summary>
    /// <returns>
    /// Feature array in frame-major layout: [numFrames, 128] where feature[frame * 128 + mel]
    /// is the mel-bin energy at that frame. The second element is the frame count.
    /// </returns>
    public (float[] Features, int NumFrames) Compute(ReadOnlySpan<float> audio)
    {
        // Append 2s of silence after the audio
        const int paddingSamples = 2 * SampleRate;
        var paddedLength = audio.Length + paddingSamples;

        // Always false for non-negative lengths, since padding alone is 32000 samples, far above
        // the 400-sample window.
        if (paddedLength < WindowLength)
        {
            return (Array.Empty<float>(), 0);
        }

        var padded = new float[paddedLength];
        audio.CopyTo(padded.AsSpan());

        // Calculate number of frames
        var numFrames = Math.Max(1, (paddedLength - WindowLength) / HopLength + 1);

        // Allocate mel output: [numFrames, 128]
        var melFeatures = new float[numFrames * NumMels];

        // Work buffers — reused per frame, no allocations in loop
        var frame = new float[NFft];
        var powerSpectrum = new float[HalfFft];
        var melOutput = new float[NumMels];

        for (var frameIdx = 0; frameIdx < numFrames; frameIdx++)
        {
            var start = frameIdx * HopLength;

            // Extract frame and apply Hann window (zero-pad to NFft)
            Array.Clear(frame);
            // Samples 400..511 stay zero, so each 25 ms window is zero-padded to the 512-point
            // transform.
            var availableWindow = Math.Min(WindowLength, paddedLength - start);
            for (var i = 0; i < availableWindow; i++)
            {
                frame[i] = padded[start + i] * _hannWindow[i];
            }

            // Compute power spectrum using DFT
            ComputePowerSpectrum(frame, powerSpectrum);

            // Apply mel filterbank
            for (var mel = 0; mel < NumMels; mel++)
            {
                var sum = 0f;
                var filterOffset = mel * HalfFft;
                for (var bin = 0; bin < HalfFft; bin++)
                {
                    sum += _melFilterbank[filterOffset + bin] * powerSpectrum[bin];
                }

                melOutput[mel] = sum;
            }

            // Log-mel: log(max(x, tiny))
            var outputOffset = frameIdx * NumMels;
            for (var mel = 0; mel < NumMels; mel++)
            {
                // The 1e-10 floor keeps silent frames (all-zero padding) from producing log(0) =
                // -infinity, which would poison the CMVN mean.
                melFeatures[outputOffset + mel] = MathF.Log(MathF.Max(melOutput[mel], 1e-10f));
            }
        }

        // Per-feature CMVN: zero mean, unit variance per mel bin
        ApplyCmvn(melFeatures, numFrames, NumMels);

        return (melFeatures, numFrames);
    }

    /// <summary>
    /// Transpose frame-major features [frames, bins] to bin-major [bins, frames].
    /// The ONNX model expects audio_signal with shape [batch, nMels, T].
    /// </summary>
    public static float[] TransposeForOnnx(float[] features, int numFrames)
    {
        var transposed = new float[numFrames * NumMels];
        for (var frame = 0; frame < numFrames; frame++)
        {
            for (var mel = 0; mel < NumMels; mel++)
            {
                // Frame-major index frame*128+mel maps to bin-major mel*numFrames+frame, matching
                // the [1, 128, T] tensor.
                transposed[mel * numFrames + frame] = features[frame * NumMels + mel];
            }
        }
        return transposed;
    }

    /// <summary>
    /// Compute power spectrum using precomputed sin/cos twiddle factors.
    /// </summary>
    private void ComputePowerSpectrum(float[] frame, float[] power)
    {
        // A direct DFT over 257 bins by 512 samples, about 131k multiply-adds per frame; only the
        // non-negative frequencies are needed for a real input.
        for (var bin = 0; bin < HalfFft; bin++)
        {
            var real = 0f;
            var imag = 0f;
            var offset = bin * NFft;

            for (var sample = 0; sample < NFft; sample++)
            {
                var coef = frame[sample];
                real += coef * _cosTable[offset + sample];
                // The sign only affects imag, which is squared below, so it does not change the
                // power.
                imag -= coef * _sinTable[offset + sample];
            }

            power[bin] = real * real + imag * imag;
        }
    }

    /// <summary>
    /// Per-feature CMVN: normalize each mel bin across time (zero mean, unit variance).
    /// </summary>
    private static void ApplyCmvn(float[] features, int numFrames, int numBins)
    {
        for (var bin = 0; bin < numBins; bin++)
        {
            // Compute mean and variance across all frames for this bin
            var sum = 0f;
            var sumSq = 0f;
            for (var frame = 0; frame < numFrames; frame++)
            {
                var value = features[frame * numBins + bin];
                sum += value;
                sumSq += value * value;
            }

            var mean = sum / numFrames;
            // Variance is computed as E[x²] - mean² in float, which can round slightly negative;
            // the Max below clamps it to zero.
            var variance = sumSq / numFrames - mean * mean;
            var stddev = MathF.Sqrt(MathF.Max(variance, 0f));

            // Normalize in-place
            for (var frame = 0; frame < numFrames; frame++)
            {
                var idx = frame * numBins + bin;
                // The 1e-5 keeps a constant bin (stddev 0) finite; such a bin normalizes to all
                // zeros.
                features[idx] = (features[idx] - mean) / (stddev + 1e-5f);
            }
        }
    }

    /// <summary>
    /// Create a periodic Hann window: 0.5 * (1 - cos(2π * i / N)).
    /// </summary>
    private static float[] CreateHannWindow(int length)
    {
        var window = new float[length];
        for (var i = 0; i < length; i++)
        {
            // Periodic form divides by N rather than N-1, so the last sample is not zero; for N =
            // 400 window[200] = 1.
            window[i] = 0.5f * (1f - MathF.Cos(2f * MathF.PI * i / length));
        }

        return window;
    }

    /// <summary>
    /// Pre-compute sin/cos twiddle factors for DFT computation.
    /// cos/sin values indexed as [bin * nFft + sample].
    /// </summary>
    private static (float[] Cos, float[] Sin) PrecomputeTwiddleFactors(int nFft, int halfFft)
    {
        // Each table is 257 * 512 = 131584 floats, about 514 KB, held for the life of the
        // instance.
        var cos = new float[halfFft * nFft];
        var sin = new float[halfFft * nFft];

        for (var bin = 0; bin < halfFft; bin++)
        {
            var offset = bin * nFft;
            for (var sample = 0; sample < nFft; sample++)
            {
                var angle = 2f * MathF.PI * bin * sample / nFft;
                cos[offset + sample] = MathF.Cos(angle);
                sin[offset + sample] = MathF.Sin(angle);
            }
        }

        return (cos, sin);
    }

    /// <summary>
    /// Create an unnormalized triangular mel filterbank matrix.
    /// Matrix layout: [mels, halfFft] row-major.
    /// </summary>
    private static float[] CreateMelFilterbank(int nMels, int nFft, int sampleRate)
    {
        var halfFft = nFft / 2 + 1;
        var hzPerBin = (float)sampleRate / nFft;
        var lowerFreq = 0f;
        var upperFreq = sampleRate / 2f;

        var lowerMel = HzToMel(lowerFreq);
        var upperMel = HzToMel(upperFreq);
        // nMels + 2 equally spaced points give each of the 128 triangles a shared lower, center
        // and upper edge with its neighbours.
        var melStep = (upperMel - lowerMel) / (nMels + 1);

        // Equally spaced mel points
        var melPoints = new float[nMels + 2];
        for (var i = 0; i < nMels + 2; i++)
        {
            melPoints[i] = lowerMel + i * melStep;
        }

        var filterbank = new float[nMels * halfFft];
        for (var m = 0; m < nMels; m++)
        {
            var lowerMelEdge = melPoints[m];
            var centerMelEdge = melPoints[m + 1];
            var upperMelEdge = melPoints[m + 2];

            for (var bin = 0; bin < halfFft; bin++)
            {
                // Bins are 16000 / 512 = 31.25 Hz apart; bin 256 is 8000 Hz, the Nyquist
                // frequency.
                var hz = bin * hzPerBin;
                var mel = HzToMel(hz);

                // Strict bounds give each edge weight zero; the peak reaches 1 only if a bin lands
                // exactly on the center.
                if (mel > lowerMelEdge && mel < upperMelEdge)
                {
                    if (mel <= centerMelEdge)
                    {
                        filterbank[m * halfFft + bin] = (mel - lowerMelEdge) / (centerMelEdge - lowerMelEdge);
                    }
                    else
                    {
                        filterbank[m * halfFft + bin] = (upperMelEdge - mel) / (upperMelEdge - centerMelEdge);
                    }
                }
            }
        }

        return filterbank;
    }

    /// <summary>
    /// Hz to Mel scale conversion: 1127 * ln(1 + f / 700).
    /// </summary>
    private static float HzToMel(float hz) =>
        1127f * MathF.Log(1f + hz / 700f);
}
