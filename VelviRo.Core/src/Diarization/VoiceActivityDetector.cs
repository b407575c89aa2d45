using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VelviRo.Core.Diarization;

/// <summary>
/// Represents a detected speech segment with start and end times in seconds.
/// </summary>
public readonly struct SpeechSegment : IEquatable<SpeechSegment>
{
    public double StartTime { get; }

    public double EndTime { get; }

    /// <summary>Duration of the segment in seconds.</summary>
    public double Duration => EndTime - StartTime;

    public SpeechSegment(double startTime, double endTime)
    {
        StartTime = startTime;
        EndTime = endTime;
    }

    public bool Equals(SpeechSegment other)
    {
        // Equality compares exact double values, with no tolerance.
        return StartTime == other.StartTime && EndTime == other.EndTime;
    }

    public override bool Equals(object? obj)
    {
        return obj is SpeechSegment other && Equals(other);
    }

    public override int GetHashCode()
    {
        return HashCode.Combine(StartTime, EndTime);
    }

    public static bool operator ==(SpeechSegment left, SpeechSegment right) => left.Equals(right);

    public static bool operator !=(SpeechSegment left, SpeechSegment right) => !left.Equals(right);
}

/// <summary>
/// Voice Activity Detection using Silero VAD ONNX model.
/// Detects speech segments in audio and outputs timestamps.
/// </summary>
public sealed class VoiceActivityDetector : IDisposable
{
    private readonly InferenceSession _session;
    private readonly int _sampleRate = 16000;
    private readonly int _windowSize = 512; // 32ms at 16kHz — Silero requirement

    /// <summary>Minimum probability to consider as speech.</summary>
    public float Threshold { get; set; } = 0.5f;

    /// <summary>Minimum speech segment duration in seconds.</summary>
    public double MinSpeechDuration { get; set; } = 0.1;

    /// <summary>Maximum gap between segments to merge them in seconds.</summary>
    public double MergeGap { get; set; } = 0.3;

    public VoiceActivityDetector(InferenceSession session)
    {
        _session = session ?? throw new ArgumentNullException(nameof(session));
    }

    public VoiceActivityDetector(string modelPath)
    {
        using var sessionOptions = new SessionOptions();

        // Prefer DirectML (GPU) when available, fallback to CPU
        try
        {
            sessionOptions.AppendExecutionProvider_DML(0);
        }
        catch
        {
            // GPU not available, use CPU
        }

        _session = new InferenceSession(modelPath, sessionOptions);
    }

    /// <summary>
    /// Detect speech segments in 16kHz mono audio.
    /// </summary>
    public Task<IReadOnlyList<SpeechSegment>> DetectSpeechAsync(
        float[] audioBuffer,
        Action<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Passing the token to Task.Run means a token cancelled before the work starts yields a
        // cancelled task without running detection.
        return Task.Run(() => DetectSpeech(audioBuffer, progress, cancellationToken), cancellationToken);
    }

    private IReadOnlyList<SpeechSegment> DetectSpeech(
        float[] audioBuffer,
        Action<double>? progress,
        CancellationToken cancellationToken)
    {
        var totalSamples = audioBuffer.Length;
        // Audio of 512 samples or fewer yields no segments, and the model is not run.
        if (totalSamples <= _windowSize)
            return Array.Empty<SpeechSegment>();

        // Silero VAD v5 state — 2×1×128
        var state = new float[2 * 1 * 128];

        var probabilities = new List<(double time, float prob)>();

        // Chunk processing for memory efficiency on long files: about 30 s at a time, cut to a
        // whole number of windows so no audio falls between batches.
        var batchSize = _sampleRate * 30 / _windowSize * _windowSize;

        for (int batchStart = 0; batchStart < totalSamples; batchStart += batchSize)
        {
            // Cancellation is checked only once per batch, so up to 30 s of audio may still be
            // processed after a request.
            cancellationToken.ThrowIfCancellationRequested();

            var batchEnd = Math.Min(batchStart + batchSize, totalSamples);
            var batchLen = batchEnd - batchStart;

            // Windows never cross a batch boundary; only a remainder shorter than 512 samples at
            // the end of the audio is never scored.
            for (int offset = 0; offset + _windowSize <= batchLen; offset += _windowSize)
            {
                var chunk = new float[_windowSize];
                Array.Copy(audioBuffer, batchStart + offset, chunk, 0, _windowSize);

                // Start time of the window in seconds. For example, batchStart 480000 plus offset
                // 512 gives 480512 / 16000 = 30.032 s.
                var time = (batchStart + offset) / (double)_sampleRate;
                // The recurrent state is passed by ref so each window sees the state left by the
                // one before. It carries across batch boundaries too, so the batches behave as one
                // continuous stream.
                var prob = RunVadInference(chunk, ref state);

                probabilities.Add((time, prob));
            }

            // Progress is reported once per batch as a fraction of total samples, and the last
            // call reports 1.0.
            progress?.Invoke((double)(batchStart + batchLen) / totalSamples);
        }

        return PostProcess(probabilities);
    }

    private float RunVadInference(float[] chunk, ref float[] state)
    {
        var inputTensor = new DenseTensor<float>(chunk, new[] { 1, chunk.Length });
        var stateTensor = new DenseTensor<float>(state, new[] { 2, 1, 128 });
        // A shape of zero dimensions makes this a scalar tensor holding the sample rate.
        var srTensor = new DenseTensor<long>(new[] { (long)_sampleRate }, Array.Empty<int>());

        // Silero VAD v5 input names: input, state, sr → output(probability), stateN
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("input", inputTensor),
            NamedOnnxValue.CreateFromTensor("state", stateTensor),
            NamedOnnxValue.CreateFromTensor("sr", srTensor),
        };

        using var results = _session.Run(inputs);

        // If the session returns no "output", the window scores 0.
        float probability = 0;
        foreach (var result in results)
        {
            if (result.Name == "output")
            {
                var tensor = result.AsTensor<float>();
                // An empty output counts as probability 0, so that window is treated as
                // non-speech.
                probability = tensor.Length > 0 ? tensor.GetValue(0) : 0;
            }
            else if (result.Name == "stateN")
            {
                var newState = result.AsTensor<float>();
                // The new state is copied into a fresh array of the old length. Extra values are
                // dropped, and positions the output does not fill stay zero.
                var flat = new float[state.Length];
                int idx = 0;
                foreach (var v in newState)
                {
                    if (idx < flat.Length)
                        flat[idx++] = v;
                }
                state = flat;
            }
        }

        return probability;
    }

    private IReadOnlyList<SpeechSegment> PostProcess(
        List<(double time, float prob)> probabilities)
    {
        if (probabilities.Count == 0)
            return Array.Empty<SpeechSegment>();

        var windowDuration = _windowSize / (double)_sampleRate; // 32ms

        // Build raw segments from threshold crossings
        var rawSegments = new List<SpeechSegment>();
        double? segmentStart = null;

        foreach (var (time, prob) in probabilities)
        {
            if (prob >= Threshold)
            {
                segmentStart ??= time;
            }
            else if (segmentStart.HasValue)
            {
                // The end is the start of the first window below Threshold plus one window, so the
                // range includes that window. For example, a drop at 1.5 s gives an end of 1.532
                // s.
                rawSegments.Add(new SpeechSegment(segmentStart.Value, time + windowDuration));
                segmentStart = null;
            }
        }

        // Close any open segment
        if (segmentStart.HasValue)
        {
            // Speech that lasts to the end of the audio is closed one window after the last scored
            // window.
            var lastTime = probabilities[^1].time;
            rawSegments.Add(new SpeechSegment(segmentStart.Value, lastTime + windowDuration));
        }

        // Merge segments close together
        var merged = new List<SpeechSegment>();
        foreach (var seg in rawSegments)
        {
            // This relies on rawSegments being in time order, which the loop above guarantees. The
            // gap must be strictly below MergeGap. With 0.3, a gap of 0.25 s merges and a gap of
            // exactly 0.3 s does not.
            if (merged.Count > 0 && (seg.StartTime - merged[^1].EndTime) < MergeGap)
            {
                merged[^1] = new SpeechSegment(merged[^1].StartTime, seg.EndTime);
            }
            else
            {
                merged.Add(seg);
            }
        }

        // Filter short segments
        return merged.Where(s => s.Duration >= MinSpeechDuration).ToList();
    }

    public void Dispose()
    {
        _session.Dispose();
    }
}
