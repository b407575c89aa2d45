using System;

namespace VelviRo.Core.Audio;

/// <summary>
/// Closes delivery gaps in a system-audio capture track. Loopback capture delivers only
/// while something renders, so idle stretches arrive as missing audio rather than silence.
///
/// Two kinds of gap, two rules:
/// <list type="bullet">
///   <item>Delivery gaps (<see cref="SilenceBefore"/>) are filled against the arrival
///   clock, but only when the gap is clearly longer than the chunk that ends it and
///   beyond the latency tolerance.</item>
///   <item>The track's end (<see cref="SilenceAtEnd"/>) is filled against the audio's
///   own clock, not the session clock.</item>
/// </list>
/// </summary>
internal sealed class CaptureTimeline(int sampleRate)
{
    /// <summary>
    /// How far a chunk may run past the arrival clock before it counts as a late frame,
    /// not early silence. Real missing audio leads by <see cref="MinDeliveryGapSeconds"/>.
    /// </summary>
    public const double LatencyToleranceSeconds = 0.05;
    /// <summary>
    /// The smallest idle stretch that counts as a real delivery gap, so that ordinary
    /// delivery jitter is never bridged with silence.
    /// </summary>
    public const double MinDeliveryGapSeconds = 0.15;

    /// <summary>
    /// NaN marks "no chunk yet"; HasAudio reads this rather than keeping a separate flag.
    /// </summary>
    private double _lastArrival = double.NaN;

    public long Length { get; private set; }
    public long SilenceSamples { get; private set; }
    public int GapsFilled { get; private set; }
    public double? FirstArrivalSeconds { get; private set; }
    /// <summary>Samples of silence before the first chunk — the recording's lead-in.</summary>
    public long LeadInSamples { get; private set; }

    public bool HasAudio => !double.IsNaN(_lastArrival);

    /// <summary>
    /// Silence owed before a chunk arriving now. <paramref name="arrivalSeconds"/> is the
    /// arrival clock in track seconds; <paramref name="incomingSamples"/> is the chunk it
    /// is about to precede.
    /// </summary>
    public long SilenceBefore(double arrivalSeconds, int incomingSamples)
    {
        // Arrival time in samples, e.g. 2.5 s at 16 kHz is 40 000.
        var atArrival = (long)Math.Round(arrivalSeconds * sampleRate);
        long silence;
        if (!HasAudio)
        {
            // Placed by timestamp rather than assumed to start at zero — the session
            // clock starts when the capture is armed, which may be well before the
            // first frame arrives.
            silence = Math.Max(0L, atArrival - (Length + incomingSamples));
            FirstArrivalSeconds = arrivalSeconds;
            LeadInSamples = silence;
        }
        else
        {
            double idle = arrivalSeconds - _lastArrival;
            // Idle time not covered by the chunk's own duration; a 0.2 s idle ending in a 0.1 s
            // chunk leaves 0.1 s excess.
            double excess = idle - (double)incomingSamples / sampleRate;
            // All three tests must hold, so jitter, late frames and a track already running ahead
            // of the clock never get silence.
            if (idle >= MinDeliveryGapSeconds &&
                excess >= LatencyToleranceSeconds &&
                // Measured from the track's own end, with the incoming chunk placed so that
                // it ends at its arrival time.
                atArrival - (Length + incomingSamples) >= LatencyToleranceSeconds * sampleRate)
            {
                silence = atArrival - (Length + incomingSamples);
                GapsFilled++;
            }
            else
            {
                silence = 0L;
            }
        }

        // Updated on every chunk, filled or not, so each gap is measured from the previous arrival
        // only.
        _lastArrival = arrivalSeconds;
        Length += silence + incomingSamples;
        SilenceSamples += silence;
        return silence;
    }

    /// <summary>
    /// Silence owed at a segment's end, measured against the buffer's own clock: the
    /// samples that must stand between <see cref="Length"/> and where the track runs
    /// out. <paramref name="stopSeconds"/> is the audio clock's span of the segment,
    /// not a wall-clock delta from the recording's start. Uses the same tolerance as a
    /// delivery gap.
    /// </summary>
    public long SilenceAtEnd(double stopSeconds)
    {
        if (!HasAudio) return 0;
        long shortfall = (long)Math.Round(stopSeconds * sampleRate) - Length;
        // A shortfall under 0.05 s (800 samples at 16 kHz), or a track already past the stop
        // point, adds nothing.
        if (shortfall < LatencyToleranceSeconds * sampleRate) return 0;
        Length += shortfall;
        SilenceSamples += shortfall;
        return shortfall;
    }

    /// <summary>Pad a track up to a common length at the end.</summary>
    public void PadTo(long length)
    {
        // Never shortens a track, and a track with no audio stays empty.
        if (!HasAudio || length <= Length) return;
        SilenceSamples += length - Length;
        Length = length;
    }
}
