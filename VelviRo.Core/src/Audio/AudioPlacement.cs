using System;

namespace VelviRo.Core.Audio;

/// <summary>
/// Where captured audio really landed against a recorded (or given) start.
/// <para>
/// WASAPI and Media Foundation STALL their first packet on a cold device open - a bluetooth
/// headset re-enumerating it, a device still warming up after a device change. The late audio then
/// lands on a timestamp already replayed past, and a monitor that cannot place it against the clock
/// - or positions it from the time the packet ARRIVED instead of where it actually BELONGS - writes
/// it at the very START of the WAV with the whole gap as silence.
/// </para>
/// <para>
/// CAPTURED 2026-05-17: one call's 2:54 of mixed audio carried 1:30 of leading silence pinned to
/// the beginning (three 530-second registrations each ending in exactly 530 samples; the capture
/// file for that call had a 90 second gap too). The transcript then said nothing and the editor
/// timeline's own silence generator stamped a spurious block at 0:00.00. NO SILENCE GENERATOR
/// alone can produce that when its contract is right: a header-relative synthetic segment is at
/// its own offset BY CONSTRUCTION.
/// </para>
/// <para>
/// Because captured audio must never be discarded, the LATE AUDIO ITSELF is the evidence that it
/// was on time - a device that really stalled submitted nothing until it was read. The only output
/// is silence that ends at the true position, bounded by MaxMediaGap like every helper.
/// </para>
/// </summary>
/// <param name="Applied">Where the real audio lands, relative to the recorded start. Zero when it
/// belongs at the start of its buffer, or when it is rejected.</param>
/// <param name="LeadingGapTicks">Silence to write before it. Always bounded to MaxMediaGap.</param>
/// <param name="SkipSamples">Leading samples to drop: the part that is a re-send of audio already
/// written. The gap always ends exactly where the write continues.</param>
/// <param name="Rejected">Nonsense beyond any plausible stall - the caller must log it.</param>
public readonly partial record struct AudioPlacement(TimeSpan Applied, long LeadingGapTicks, int SkipSamples, bool Rejected);

/// <summary>
/// Whether audio is really there. The voice trigger and the split-recover watchdog both test the
/// same thing - a software monitor that records but does not actually capture the microphone looks
/// ACTIVE to every reading made of it, and leaves the call recording running far past the
/// confirmed end until the monitor is reopened - and both crossed thresholds to get there, so they
/// must agree on what crossing means.
/// <para>
/// STOP reads this DERIVED from the same live call quality every other call reading in the product
/// comes from: signal value and Parked touch the same volatile fields, so a monitor that is not
/// capturing reads inert on BOTH and a stalled level cannot keep a finished call recording.
/// CAPTURED 2026-05-25: one call's 2:02:12 of signal was 92 s of real speech followed by
/// 01:49:39 of inert tail - four-plus minutes past the confirmed end - and a finishing voice
/// trigger then stopped the call preserved at 2:06:26.8, 4:30 past what the user ended. A
/// workaround that turned the monitor off instead left recording indefinitely and uploaded the open
/// file.
/// </para>
/// </summary>
public static class CallAudioEvidence
{
    /// <summary>
    /// How much the RECEIVE track must carry before a call is judged to be in progress. The live
    /// recording watchdog's own definition and value: one second's speech has been bridged as a
    /// whole missed phone call BEFORE, and a ring's own silence scores below the frame floor.
    /// </summary>
    public const double MinSystemSpeechSeconds = 10.0;

    /// <summary>Evidence frame, ms: matches the live watchdog's frame_ms = 30.</summary>
    public const int FrameMs = 30;

    /// <summary>
    /// A frame counts when its rms reaches this much. 0.005 is just above an encoded call's own
    /// noise floor - the build in use ends at 0.0016, 9-16x below - and 29x under a 0.14 speech
    /// frame, so the threshold sits far from both.
    /// </summary>
    public const float FrameMinRms = 0.005f;

    /// <summary>
    /// Seconds of <paramref name="samples"/> whose 30 ms frames clear <see cref="FrameMinRms"/>:
    /// the same energy measure the live watchdog and the manage-mode bridge use. A trailing partial
    /// frame is not evidence.
    /// </summary>
    /// <param name="enough">Stop counting once reached: the only number ever compared against is
    /// <see cref="MinSystemSpeechSeconds"/>, so a busy, hour-long receive track must cost a few
    /// thousand spans, not a few hundred thousand frames.</param>
    public static double ActiveSeconds(ReadOnlySpan<float> samples, int sampleRate = 16_000, double enough = double.PositiveInfinity)
    {
        // A zero or negative rate has no frame length, so it is refused before any division or
        // slicing.
        if (sampleRate <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(sampleRate));
        }

        // Integer division rounds down: 16000 Hz gives 480 samples per frame, 44100 Hz gives 1323;
        // a rate below 34 Hz gives zero and counts nothing.
        var frame = sampleRate * FrameMs / 1000;
        // An empty span, or one shorter than a single frame, holds no complete frame and scores
        // zero seconds.
        if (frame <= 0 || samples.Length < frame)
        {
            return 0;
        }
        // Compared in ENERGY terms: summing frame*frame and testing mean-square against the square
        // of the threshold is the same test without a Sqrt per frame. The accumulation stays in
        // DOUBLE - a float sum of hundreds of squared samples would drift near the threshold.
        var floor = (double)FrameMinRms * FrameMinRms * frame;
        // At 16000 Hz this is 480 / 16000 = 0.03 s per counted frame, so the result is always a
        // multiple of the real frame length.
        var perFrameSeconds = (double)frame / sampleRate;
        var counted = 0;
        // The loop condition stops before a trailing partial frame, so those samples are never
        // measured.
        for (var offset = 0; offset + frame <= samples.Length; offset += frame)
        {
            double energy = 0;
            var span = samples.Slice(offset, frame);
            for (var i = 0; i < span.Length; i++)
            {
                energy += (double)span[i] * span[i];
            }

            // Written as a negated less-than so that a NaN energy, which fails every comparison,
            // counts as active rather than silent.
            if (!(energy < floor))
            {
                counted++;
                // The early exit means the returned value can exceed enough by at most one frame;
                // with enough 10.0 at 16000 Hz it stops at 334 frames, 10.02 s.
                if (counted * perFrameSeconds >= enough)
                {
                    break;
                }
            }
        }

        // Without an early exit this is the exact total of active frames times the frame length,
        // not capped at the track length.
        return counted * perFrameSeconds;
    }

    /// <summary>
    /// Whether to trust the SYSTEM track as the far end of two. CAPTURED against an in-person
    /// recording 2026-05-26: OBS wrote a third track of pure silence next to the mic and desktop
    /// ones, and naming the mic side "Me" then named the whole room - every voice was on the mic,
    /// there is no caller, and the upstream diagnosis called it MANAGEMENT HAPPENING, though OBS,
    /// Delphi's summary and the audio all agreed it was not. An EMPTY system track is the same
    /// shape and looks the same from here: a mic-off capture, or a call whose audio was lost upstream.
    /// </summary>
    public static SourceTrackVerdict JudgeSourceTracks(ReadOnlySpan<float> mic, ReadOnlySpan<float> system)
    {
        if (mic.Length == 0)
        {
            // Checked before the system track, so a capture with neither track reports the missing
            // mic.
            return new SourceTrackVerdict(false, 0, "no mic track (a mic-off capture) - nothing to compare");
        }

        if (system.Length == 0)
        {
            // An empty system track is never a call, whatever the mic holds.
            return new SourceTrackVerdict(false, 0, "no system-audio track - the PC played nothing during the recording");
        }

        // ActiveSeconds stops once it has ENOUGH, so the call shape costs what the threshold needs,
        // never what the audio is.
        var speech = ActiveSeconds(system, 16_000, MinSystemSpeechSeconds);
        // Shared with the live watchdog, which already bit 2026-05-17: a ring's own silence scores
        // below the floor and a single second's speech's voiced runs never cross it.
        if (speech < MinSystemSpeechSeconds)
        {
            // Apply stays false below ten seconds, but the measured seconds still travel with the
            // verdict for logging.
            return new SourceTrackVerdict(
                false,
                speech,
                FormattableString.Invariant(
                    $"the system-audio track carries only {speech:F1} s of sound (a call needs {MinSystemSpeechSeconds:F0} s) - ")
                + "no call audio, so an in-person recording or a stray system sound; every voice is on the mic, and naming the mic side \"Me\" would name the whole room");
        }

        // Because counting stopped at the threshold, the reported seconds here are only a lower
        // bound, which is why the reason says "at least".
        return new SourceTrackVerdict(
            true,
            speech,
            FormattableString.Invariant($"the system-audio track carries at least {MinSystemSpeechSeconds:F0} s of sound - a call"));
    }
}

/// <param name="Apply">Whether the track may colour the segment channels.</param>
public readonly record struct SourceTrackVerdict(bool Apply, double SystemSpeechSeconds, string Reason);
