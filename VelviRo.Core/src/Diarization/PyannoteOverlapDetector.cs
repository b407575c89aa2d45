using System.Runtime.CompilerServices;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace VelviRo.Core.Diarization;

/// <summary>
/// Per-frame overlapped-speech detector built on pyannote's
/// segmentation-3.0 checkpoint. Chunks the audio and picks the
/// 7-class argmax per frame, running an <see cref="InferenceSession"/>
/// over the model's I/O contract.
/// </summary>
/// <remarks>
/// Model I/O:
///   input  <c>input_values</c>  shape <c>[1, 1, 160000]</c>  @16 kHz mono
///   output <c>logits</c>        shape <c>[1, 589, 7]</c>
///
/// Frame grid: <c>frameOffset = 0.0619375 s</c>,
/// <c>frameStep = 0.016875 s</c> (270 samples).
///
/// Left-truncated chunking at 5 s stride — each window owns frames
/// based on whether it's the first/middle/last chunk; padded final
/// windows abort once <c>chunkEnd &gt;= totalSamples</c>.
/// </remarks>
public sealed class PyannoteOverlapDetector : IDisposable
{
    public const int SampleRate = 16_000;
    public const double WindowSeconds = 10.0;
    public const double StrideSeconds = 5.0;
    public const int WindowSamples = 160_000;
    public const int StrideSamples = 80_000;
    public const int NumClasses = 7;
    /// <summary>
    /// Argmax classes 4, 5 and 6 count as overlap; classes 0 to 3 do not.
    /// </summary>
    public const int OverlapClassStart = 4; // classes 4..6 flag overlap
    /// <summary>
    /// 990 samples is the 0.0619375 s frame offset at 16 kHz; frame f is centred at 990 + 270·f
    /// samples into its window.
    /// </summary>
    public const int FrameOffsetSamples = 990;
    public const int FrameStepSamples = 270;
    /// <summary>
    /// Merged ranges shorter than this are dropped only after gap merging, so two short runs can
    /// survive together.
    /// </summary>
    public const double MinOverlapDuration = 0.15;
    public const double MergeGapDuration = 0.1;

    private readonly InferenceSession _session;
    private readonly string _inputName;
    private readonly string _outputName;
    private bool _disposed;

    public PyannoteOverlapDetector(InferenceSession session)
    {
        _session = session;
        // Falls back to the documented tensor names only when the session reports no metadata at
        // all.
        _inputName = session.InputMetadata.Keys.FirstOrDefault() ?? "input_values";
        _outputName = session.OutputMetadata.Keys.FirstOrDefault() ?? "logits";
    }

    public static PyannoteOverlapDetector Load(string modelPath, SessionOptions? options = null)
    {
        var session = options is null
            ? new InferenceSession(modelPath)
            : new InferenceSession(modelPath, options);
        return new PyannoteOverlapDetector(session);
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        _session.Dispose();
    }

    /// <summary>
    /// Run chunked inference and merge adjacent overlap frames into
    /// time ranges: 0.15 s minimum duration, 0.1 s merge gap.
    /// </summary>
    public async Task<IReadOnlyList<TimeRange>> DetectOverlapsAsync(
        float[] samples,
        CancellationToken cancellationToken = default)
    {
        // Input shorter than one second yields no ranges and never reaches the model.
        if (samples.Length < SampleRate)
            return Array.Empty<TimeRange>();

        return await Task.Run(() => DetectOverlapsCore(samples, cancellationToken), cancellationToken)
                         .ConfigureAwait(false);
    }

    private IReadOnlyList<TimeRange> DetectOverlapsCore(float[] samples, CancellationToken ct)
    {
        var isOverlapFrame = new List<bool>();
        var frameTimes = new List<double>();
        double ownedEnd = 0.0;

        // Windows start every 5 s and are 10 s long, so each interior second is scored by two
        // windows; ownership below keeps one frame per instant.
        for (int eligibleStart = 0; eligibleStart < samples.Length; eligibleStart += StrideSamples)
        {
            ct.ThrowIfCancellationRequested();

            int chunkEnd = Math.Min(eligibleStart + WindowSamples, samples.Length);
            int chunkLen = chunkEnd - eligibleStart;

            // Zero-padded 10 s window (so the model sees a fixed shape).
            var window = new float[WindowSamples];
            // Only chunkLen samples are copied; the tail of a short final window stays zero.
            Array.Copy(samples, eligibleStart, window, 0, chunkLen);

            var (classIds, frameCount) = RunWindow(window);

            bool isFirstChunk = eligibleStart == 0;
            bool isLastChunk = chunkEnd >= samples.Length;
            double windowStartSec = eligibleStart / (double)SampleRate;

            for (int f = 0; f < frameCount; f++)
            {
                int frameSampleOffset = FrameOffsetSamples + f * FrameStepSamples;
                // Bounds span half a step either side of the centre: for f = 0 in the window at
                // 80000, the frame runs 80855..81125 samples, 5.0534..5.0703 s.
                int absoluteStart = eligibleStart + frameSampleOffset - FrameStepSamples / 2;
                int absoluteEnd = eligibleStart + frameSampleOffset + FrameStepSamples / 2;
                double frameStart = absoluteStart / (double)SampleRate;
                double frameEnd = absoluteEnd / (double)SampleRate;
                double frameCenter = (frameStart + frameEnd) / 2.0;

                // Frames not owned are skipped entirely, so the flag and time lists stay parallel
                // and strictly ordered by time.
                if (!WindowOwnsFrame(windowStartSec, WindowSeconds, frameCenter, ownedEnd,
                    isFirstChunk, isLastChunk))
                    continue;

                int cls = classIds[f];
                bool isOverlap = cls >= OverlapClassStart && cls < NumClasses;
                isOverlapFrame.Add(isOverlap);
                frameTimes.Add(frameCenter);

                // ownedEnd only grows, so a later window cannot re-add a frame an earlier one
                // already kept.
                if (frameEnd > ownedEnd) ownedEnd = frameEnd;
            }

            // Stops after the window that reaches the end of the audio, so no window starts past a
            // window already covering the tail.
            if (isLastChunk) break;
        }

        return FrameFlagsToRanges(isOverlapFrame, frameTimes,
            FrameStepSamples / (double)SampleRate,
            MergeGapDuration, MinOverlapDuration);
    }

    private (int[] ClassIds, int FrameCount) RunWindow(float[] window)
    {
        var tensor = new DenseTensor<float>(window, new[] { 1, 1, WindowSamples });
        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor(_inputName, tensor),
        };

        using var results = _session.Run(inputs);
        var outputValue = results.First(o => o.Name == _outputName).AsTensor<float>();

        // Expected shape [1, 589, 7]. Accept any frame count >0 — the
        // grid is resolved by arithmetic in the caller, not from the
        // model.
        var dims = outputValue.Dimensions.ToArray();
        // Frame count is not checked; the caller derives frame times from the index alone.
        if (dims.Length != 3 || dims[0] != 1 || dims[2] != NumClasses)
        {
            throw new InvalidOperationException(
                "PyannoteOverlapDetector: unexpected output shape " +
                $"[{string.Join(",", dims)}]");
        }

        int frames = dims[1];
        var classIds = new int[frames];
        for (int f = 0; f < frames; f++)
        {
            int best = 0;
            // Starting at negative infinity means any finite logit wins; ties keep the lower class
            // index.
            float bestVal = float.NegativeInfinity;
            for (int c = 0; c < NumClasses; c++)
            {
                float v = outputValue[0, f, c];
                if (v > bestVal) { bestVal = v; best = c; }
            }
            classIds[f] = best;
        }

        return (classIds, frames);
    }

    /// <summary>
    /// Decides whether a window owns the frame centred at
    /// <paramref name="frameCenterSec"/>.
    /// </summary>
    internal static bool WindowOwnsFrame(
        double windowStartSec,
        double windowDurSec,
        double frameCenterSec,
        double ownedEnd,
        bool isFirstWindow,
        bool isLastWindow)
    {
        // Interior windows own only their middle 5 s (2.5 s to 7.5 s), matching the 5 s stride.
        const double half = StrideSeconds / 2.0;
        // A first window that is also the last owns every frame, through the branch below.
        if (isFirstWindow && !isLastWindow)
            return frameCenterSec <= windowStartSec + windowDurSec - half;
        if (isLastWindow)
            return frameCenterSec > ownedEnd || frameCenterSec >= windowStartSec + half;
        return frameCenterSec >= windowStartSec + half
            && frameCenterSec <= windowStartSec + windowDurSec - half
            && frameCenterSec > ownedEnd;
    }

    /// <summary>
    /// Convert per-frame overlap booleans into merged time ranges.
    /// </summary>
    internal static IReadOnlyList<TimeRange> FrameFlagsToRanges(
        IReadOnlyList<bool> flags,
        IReadOnlyList<double> times,
        double frameStepSec,
        double mergeGap,
        double minDuration)
    {
        var raw = new List<TimeRange>();
        int runStart = -1;
        for (int i = 0; i < flags.Count; i++)
        {
            if (flags[i] && runStart < 0)
            {
                runStart = i;
            }
            else if (!flags[i] && runStart >= 0)
            {
                raw.Add(new TimeRange(
                    times[runStart] - frameStepSec / 2.0,
                    times[i - 1] + frameStepSec / 2.0));
                runStart = -1;
            }
        }
        // Closes a run still open at the final frame.
        if (runStart >= 0)
        {
            raw.Add(new TimeRange(
                times[runStart] - frameStepSec / 2.0,
                times[times.Count - 1] + frameStepSec / 2.0));
        }

        var merged = new List<TimeRange>();
        foreach (var range in raw)
        {
            // Ranges separated by less than the gap are joined, e.g. 1.00–1.40 and 1.45–1.80
            // become 1.00–1.80 with a 0.1 s gap.
            if (merged.Count > 0 && range.Start - merged[^1].End < mergeGap)
            {
                var last = merged[^1];
                merged[^1] = new TimeRange(last.Start, range.End);
            }
            else
            {
                merged.Add(range);
            }
        }

        return merged.Where(r => r.Duration >= minDuration).ToList();
    }
}
