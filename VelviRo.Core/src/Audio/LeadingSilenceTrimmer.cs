using VelviRo.Core.Transcription;

namespace VelviRo.Core.Audio;

/// <summary>
/// Cuts a recording's digital-zero lead-in before transcription, and maps segment
/// times back afterwards.
///
/// Two kinds of lead-in are stripped, in one pass: an exact-zero run, and any
/// low-level blip that is followed by a long stretch of digital silence
/// (<see cref="MinimumSilenceAfterBlipSeconds"/>) and peaks at no more than
/// <see cref="MaximumStartupBlipPeakRatio"/> of the recording's peak. All blips
/// together may span at most <see cref="MaximumStartupBlipSeconds"/>.
/// </summary>
public static class LeadingSilenceTrimmer
{
    /// <summary>
    /// A lead-in shorter than this is left in place.
    /// </summary>
    public const double MinimumTrimSeconds = 0.25;

    /// <summary>
    /// Total length of low-level blips that may be treated as part of the lead-in.
    /// </summary>
    public const double MaximumStartupBlipSeconds = 0.5;

    /// <summary>
    /// Digital silence is required after every blip.
    /// </summary>
    public const double MinimumSilenceAfterBlipSeconds = 2.0;

    /// <summary>A blip must peak at or below 3% of the recording's peak to qualify.</summary>
    public const double MaximumStartupBlipPeakRatio = 0.03;
    private const int SampleRate = 16000;

    /// <summary>
    /// Length, in 16 kHz samples, of the recording's leading digital-zero run —
    /// <c>0</c> when the first sample is nonzero. Exact zeros only.
    /// </summary>
    public static int LeadingZeroSampleCount(float[] samples)
    {
        var zeros = 0;
        while (zeros < samples.Length && samples[zeros] == 0f)
            zeros++;
        return zeros;
    }

    /// <summary>Samples to cut from the front, as measured by <see cref="Measure"/>.</summary>
    public static int TrimSampleCount(float[] samples, double minimumTrimSeconds = MinimumTrimSeconds) =>
        Measure(samples, minimumTrimSeconds).TrimSamples;

    /// <summary>
    /// The shift the trim needs, in 16 kHz samples: the exact-zero run plus any isolated
    /// low blips after it, each followed by digital silence — the two form <i>one</i>
    /// lead-in and are stripped together.
    ///
    /// A recording that is all zeros, or whose lead-in is shorter than
    /// <paramref name="minimumTrimSeconds"/>, gets an empty result.
    /// </summary>
    public static LeadIn Measure(float[] samples, double minimumTrimSeconds = MinimumTrimSeconds)
    {
        // An all-zero or empty buffer returns here, before the peak scan, so an empty recording
        // never divides by a zero peak.
        var start = LeadingZeroSampleCount(samples);
        if (start >= samples.Length)
            return default;

        // 0.5 s and 2.0 s at 16 kHz: 8000 samples of blips in total, 32000 zero samples after
        // each.
        const int lowAmplitudeBudget = (int)(MaximumStartupBlipSeconds * SampleRate);
        const int digitalSilenceNeeded = (int)(MinimumSilenceAfterBlipSeconds * SampleRate);
        var blips = 0;
        var blipSamples = 0;
        var blipPeak = 0f;
        float? speechPeak = null;

        while (TryFindSilenceAfterBlip(
            samples,
            start,
            lowAmplitudeBudget - blipSamples,
            digitalSilenceNeeded,
            out var silenceStart,
            out var next,
            out var peak))
        {
            // Silence that runs to the very end is not a lead-in, since no audio follows it, so
            // the blip is kept.
            if (next >= samples.Length)
                break;

            // The whole-buffer peak is scanned lazily, only once a candidate blip has been found.
            speechPeak ??= Peak(samples);
            // A blip louder than 3% of the peak is treated as speech and ends the lead-in; with a
            // peak of 0.5 the limit is 0.015.
            if (peak > speechPeak.Value * MaximumStartupBlipPeakRatio)
                break;

            blips++;
            // Only the nonzero stretch counts toward the blip budget; the silence after it does
            // not.
            blipSamples += silenceStart - start;
            blipPeak = Math.Max(blipPeak, peak);
            start = next;
        }

        // Example: a start of 4000 samples is 0.25 s, which is just enough to trim at the default
        // minimum.
        return start / (double)SampleRate < minimumTrimSeconds
            ? default
            : new LeadIn(start, blips, blipSamples, blips > 0 ? blipPeak / speechPeak!.Value : 0f);
    }

    private static bool TryFindSilenceAfterBlip(
        float[] samples,
        int from,
        int budget,
        int minimumSilence,
        out int silenceStart,
        out int silenceEnd,
        out float peak)
    {
        silenceStart = silenceEnd = from;
        peak = 0f;
        // Computed in long, with a negative budget treated as zero, so the window end cannot
        // overflow or run backwards.
        var end = (int)Math.Min(samples.Length, (long)from + Math.Max(budget, 0));
        for (var i = from; i < end;)
        {
            var value = samples[i];
            if (value != 0f)
            {
                peak = Math.Max(peak, Math.Abs(value));
                i++;
                continue;
            }

            var start = i;
            // The zero run may extend past the budget window; only the blip itself has to start
            // inside it.
            while (i < samples.Length && samples[i] == 0f)
                i++;
            // A zero run that is too short counts as part of the blip, and scanning continues from
            // its end.
            if (i - start < minimumSilence)
                continue;

            silenceStart = start;
            silenceEnd = i;
            return true;
        }

        return false;
    }

    private static float Peak(float[] samples)
    {
        var peak = 0f;
        foreach (var value in samples)
            peak = Math.Max(peak, Math.Abs(value));
        return peak;
    }

    /// <summary>
    /// Shifts segment times by the region trimmed off their front, so downstream
    /// consumers keep referring to offsets within the caller's buffer rather than
    /// within the trimmed suffix.
    /// </summary>
    public static IReadOnlyList<TranscriptionSegment> RestoringOffset(
        IReadOnlyList<TranscriptionSegment> segments, double seconds)
    {
        // A zero or negative shift returns the same list instance rather than a copy.
        if (seconds <= 0)
            return segments;

        var offset = TimeSpan.FromSeconds(seconds);
        return segments
            .Select(s => s with { StartTime = s.StartTime + offset, EndTime = s.EndTime + offset })
            .ToList();
    }

    /// <summary>Result of the lead-in measurement.</summary>
    public readonly record struct LeadIn(
        int TrimSamples,
        int BlipCount,
        int BlipSamples,
        double BlipPeakRatio)
    {
        public double TrimSeconds => TrimSamples / (double)SampleRate;
        public double BlipSeconds => BlipSamples / (double)SampleRate;
    }
}
