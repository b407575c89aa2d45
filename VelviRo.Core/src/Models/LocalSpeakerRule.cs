namespace VelviRo.Core.Models;

using VelviRo.Core.Audio;

/// <summary>
/// Which speakers were mostly speaking into the microphone rather than playing over
/// the system audio, judged from the speech each was heard saying.
/// </summary>
public static class LocalSpeakerRule
{
    /// <summary>Fraction of a speaker's tagged speech that must come from the microphone.</summary>
    public const double MicShare = 0.6;

    /// <summary>True when speech heard mostly from the microphone.</summary>
    public static bool IsMostlyMic(double micSeconds, double taggedSeconds) =>
        taggedSeconds > 0 && micSeconds / taggedSeconds >= MicShare;

    /// <summary>The speakers mostly heard talking into the microphone.</summary>
    public static HashSet<int> MostlyMicSpeakers(
        IEnumerable<(int Speaker, double Seconds, SourceTrack? Track)> lines)
    {
        // Only lines with a known track count; an untagged line adds to neither total, so a
        // speaker heard only untagged never appears in the result.
        var mic = new Dictionary<int, double>();
        var tagged = new Dictionary<int, double>();
        foreach (var (speaker, seconds, track) in lines)
        {
            if (track is null) continue;
            // Negative durations count as zero so they cannot shrink a speaker's totals.
            var spoke = Math.Max(0, seconds);
            tagged[speaker] = tagged.GetValueOrDefault(speaker) + spoke;
            if (track == SourceTrack.Mic)
            {
                mic[speaker] = mic.GetValueOrDefault(speaker) + spoke;
            }
        }
        // Only speakers with some mic time are candidates. Example: 4 s on the mic out of 6 s
        // tagged gives 0.67, which passes the 0.6 share.
        return mic.Keys.Where(id => IsMostlyMic(mic[id], tagged[id])).ToHashSet();
    }
}
