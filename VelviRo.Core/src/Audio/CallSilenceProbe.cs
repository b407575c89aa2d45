using System;

namespace VelviRo.Core.Audio;

/// <summary>
/// Pure logic for the silence-bar trigger: dB conversion and the per-tick silence test.
/// Extracted from the read-loop so it can be unit-tested without running the probe.
/// </summary>
public static class CallSilenceProbe
{
    /// <summary>
    /// A channel is "active" only when its own RMS reaches this -50 dB, NOT if its smoothed
    /// visualizer value does. Same bug, same root cause, as the voice trigger's old 0.02 on the SAME
    /// decaying value: the bar kept rising after both sides fell silent, pinned 26% for three minutes
    /// past the end of a call, and auto-stop never fired. Checking the RAW rms - not the decaying
    /// value - means the bar can only grow while someone is still talking, which is what it is FOR.
    /// CAPTURED 2026-05-09 call 64fd33f5: 'system RMS 0.006-0.009' kept the bar alive across the silent tail.
    /// </summary>
    public const float ThresholdDb = -50f;   // rms 0.00316 = amplitude 0.0016,
    // ~10x a NORMAL HEADPHONE monitor's floor (amplitude 0.003-0.011 = -51 to -41 dB),
    // so it never latched InCall / SystemActive on monitor noise - which it did when it
    // was 6.9e-5 = amplitude 0.0083 = -41 dB, where only a -43 dB earpiece floor sat below it
    // and every desktop-speaker user lost auto-stop. Sound must REACH the speaker to fire, so
    // the internal loopback (internal audio -> mic) cannot self-trigger it.

    public const double MinActiveMsPerTick = 120.0;

    /// <summary>
    /// Db returns this for any rms at or below 1e-3, which is itself -60 dB, so the output never
    /// falls below the floor; zero, negative and NaN rms also land here.
    /// </summary>
    public const float FloorDb = -60f;

    /// <summary>Converts linear RMS amplitude to decibels.</summary>
    public static float Db(float rms) => !(rms > 1e-3f) ? FloorDb : 20f * MathF.Log10(rms);

    /// <summary>
    /// True when both channels are simultaneously below the -50 dB RMS floor for the entire
    /// tick interval. Raw-domain check - see ThresholdDb note (risk R3).
    /// </summary>
    public static bool IsSilentTick(
        double systemActiveMs, double micActiveMs,
        float systemDb, float micDb, bool micEnabled)
    {
        // The system side is silent only when both its active time is under 120 ms and its level
        // is under -50 dB; either one alone keeps the tick live.
        var systemSilent = systemActiveMs < MinActiveMsPerTick && systemDb < ThresholdDb;
        // A disabled mic always counts as silent, so the tick then depends on the system channel
        // alone.
        var micSilent = !micEnabled || (micActiveMs < MinActiveMsPerTick && micDb < ThresholdDb);
        return systemSilent && micSilent;
    }

    /// <summary>
    /// The visualizer's per-tick decay. Extracted from the probe tick so the FREEZE it once
    /// had is testable: the tick is suppressed while a call window is active, and once the
    /// window closed nothing ever cleared the bars - CAPTURED 26% on screen through
    /// unambiguous silence (call 7865d136, the window still open at 00:27). Past ~1 s of
    /// confirmed silence the decay accelerates so a stale bar CANNOT survive the window
    /// handover while the user is watching; sound immediately stops it (the active branch
    /// resets the idle time), and the accelerated region is unreachable while audio flows.
    /// </summary>
    public static float IdleDecay(float value, double idleMs)
    {
        // Up to one second of idle time the bar is left untouched; zero or negative values are
        // returned as they are.
        if (value <= 0f || idleMs <= 1000.0)
        {
            return value;
        }
        // The value shrinks to 0.85 per 100 ms past the first second: at 2000 ms idle it is about
        // 0.197 of the input, at 3000 ms about 0.039.
        var decayed = value * Math.Pow(0.85, (idleMs - 1000.0) / 100.0);
        // Tiny remainders are forced to exactly zero so the bar reaches a true zero rather than a
        // lingering denormal.
        return decayed < 0.000001 ? 0f : (float)decayed;
    }
}
