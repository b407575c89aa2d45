/*
 * Turns per-speaker mic and tagged seconds plus transcript segments into tallies, then picks which
 * mostly-mic speaker is the local user and whether to rename it "Me". Tallies gathers each
 * speaker's seconds, its earliest line start and whether its bound voiceprint is the local user's.
 * Decide filters those tallies with LocalSpeakerRule.IsMostlyMic and ranks them. Decision.Describe
 * turns the result into a report line. The class holds no state, so callers run Tallies first and
 * pass its output to Decide.
 */
using System.Globalization;
using VelviRo.Core.Models;

namespace VelviRo.Platform.Windows;

/// <summary>
/// Works out which speaker of a recorded call is the local user, so that speaker can be named
/// "Me" automatically. Candidates are the mostly-mic speakers. One already known as the local
/// user, by voiceprint or by name, is preferred. After that the candidate with the most mic time
/// wins. Every other mostly-mic speaker keeps its name.
/// </summary>
public static class RecordCallLocalSpeaker
{
    /// <summary>
    /// True when the name is the app's default "Speaker N" name rather than a real person's name.
    /// </summary>
    public static bool IsDefaultName(string? name) =>
        name is not null && name.StartsWith("Speaker ", StringComparison.Ordinal);

    /// <summary>
    /// True when the tally is bound to the local user's voiceprint or already carries the local
    /// user's name.
    /// </summary>
    public static bool IsKnownLocal(Tally tally) => tally.KnownLocal || string.Equals(tally.Name?.Trim(), "Me", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// One tally per speaker: its total mic and tagged seconds, and when its first transcribed line
    /// starts in <paramref name="segments"/> (positive infinity when it has none). A speaker bound to
    /// the local user's voiceprint is marked as known local.
    /// </summary>
    public static IReadOnlyList<Tally> Tallies(
        IEnumerable<SpeakerProfile> speakers,
        IEnumerable<DiarizedSegment> segments,
        IReadOnlyDictionary<int, double> micSeconds,
        IReadOnlyDictionary<int, double> taggedSeconds,
        IReadOnlyDictionary<int, Guid>? confirmedClusters = null,
        IReadOnlyList<PersistentSpeaker>? voiceprints = null)
    {
        ArgumentNullException.ThrowIfNull(speakers);
        ArgumentNullException.ThrowIfNull(segments);
        ArgumentNullException.ThrowIfNull(micSeconds);
        ArgumentNullException.ThrowIfNull(taggedSeconds);

        // Earliest segment start per speaker id. A speaker absent here gets positive infinity
        // below, which sorts it after every speaker with a line in Decide's tie-break.
        var firstLine = new Dictionary<int, double>();
        // Speaker id to persistent speaker id. It is filled from segments first and then from
        // confirmed clusters, so the second source overrides the first.
        var bound = new Dictionary<int, Guid>();
        foreach (DiarizedSegment segment in segments)
        {
            if (!firstLine.TryGetValue(segment.SpeakerId, out double earliest) || segment.StartTime < earliest)
            {
                firstLine[segment.SpeakerId] = segment.StartTime;
            }

            if (segment.PersistentSpeakerId is Guid boundId)
            {
                // TryAdd keeps the first bound id seen for a speaker in segment order. Later
                // segments for that speaker with a different id are ignored.
                bound.TryAdd(segment.SpeakerId, boundId);
            }
        }

        if (confirmedClusters is not null)
        {
            foreach ((int speakerId, Guid persistentId) in confirmedClusters)
            {
                // Indexer assignment lets a confirmed cluster overwrite any binding taken from
                // segments.
                bound[speakerId] = persistentId;
            }
        }

        // A speaker is local by voiceprint only when voiceprints were given, it has a binding, and
        // the check passes for the voiceprint with that id. FirstOrDefault passes null when no
        // voiceprint has the bound id.
        bool IsLocalVoiceprint(int speakerId) => voiceprints is not null
            && bound.TryGetValue(speakerId, out Guid pid)
            && CallTranscriptionManager.IsLocalUserVoiceprint(voiceprints.FirstOrDefault(v => v.Id == pid));

        // Missing dictionary entries count as zero seconds. A null name becomes empty, which
        // IsDefaultName rejects, so such a speaker is never renamed by Decide.
        return speakers.Select(s => new Tally(
            s.Id,
            s.Name ?? string.Empty,
            MicSeconds: micSeconds.GetValueOrDefault(s.Id),
            TaggedSeconds: taggedSeconds.GetValueOrDefault(s.Id),
            FirstLineStart: firstLine.TryGetValue(s.Id, out double start) ? start : double.PositiveInfinity,
            KnownLocal: IsLocalVoiceprint(s.Id)))
            .ToList();
    }

    /// <summary>
    /// One speaker's total mic and tagged seconds across the call and when its first line starts
    /// in the transcript.
    /// </summary>
    public readonly record struct Tally(
        int SpeakerId,
        string Name,
        double MicSeconds,
        double TaggedSeconds,
        double FirstLineStart,
        bool KnownLocal = false);

    /// <summary>
    /// What <see cref="Decide"/> chose. <see cref="Local"/> is the speaker to name 'Me', or null
    /// when no speaker qualifies. <see cref="Rename"/> is false when <see cref="Local"/> already had
    /// a real name, and the call must be left untouched. <see cref="OtherMicSide"/> is every
    /// qualifying speaker other than <see cref="Local"/>, ordered by id, for the report.
    /// </summary>
    public sealed record Decision(Tally? Local, bool Rename, IReadOnlyList<Tally> OtherMicSide)
    {
        /// <summary>
        /// True when <see cref="Local"/> keeps its name and is already the local user by voiceprint
        /// or name. Always false whenever <see cref="Local"/> is null.
        /// </summary>
        public bool ConfirmRecognised => Local is { } local && !Rename && RecordCallLocalSpeaker.IsKnownLocal(local);

        /// <summary>
        /// A one-line explanation of the decision for the report.
        /// </summary>
        public string Describe()
        {
            // Built up front because every branch that has a Local speaker appends the same id
            // list.
            string others = "[" + string.Join(", ", OtherMicSide.Select(t => t.SpeakerId)) + "]";
            if (Local is not { } local)
            {
                return string.Create(
                    CultureInfo.InvariantCulture,
                    $"no automatic \"Me\" - no speaker has at least {LocalSpeakerRule.MicShare * 100:0} % of its tagged seconds on the mic");
            }

            string evidence = string.Create(
                CultureInfo.InvariantCulture,
                $"{local.MicSeconds:0.0} s of its {local.TaggedSeconds:0.0} s on the mic");
            bool knownLocal = RecordCallLocalSpeaker.IsKnownLocal(local);

            if (Rename)
            {
                return $"automatic \"Me\" is speaker {local.SpeakerId} ({evidence}, "
                    + (knownLocal ? "its voiceprint is the local user's" : "the most mic time")
                    + "); other mostly-mic speaker(s) keep their names: " + others;
            }

            // Local keeps its name and is not known local, so it won on mic time alone.
            if (!knownLocal)
            {
                return $"no automatic \"Me\" - speaker {local.SpeakerId} has the most mic time ({evidence}) and already has a name, "
                    + $"which is kept; other mostly-mic speaker(s) keep their names: {others}";
            }

            return $"no automatic \"Me\" - speaker {local.SpeakerId} is already the local user by its voiceprint or name ({evidence}), "
                + $"which is kept; other mostly-mic speaker(s) keep their names: {others}";
        }
    }

    /// <summary>
    /// Picks the speaker to name 'Me' among the mostly-mic speakers. A speaker already known as the
    /// local user comes first. After that the most MicSeconds wins, then the earliest
    /// FirstLineStart, then the smallest SpeakerId.
    /// </summary>
    public static Decision Decide(IEnumerable<Tally> tallies)
    {
        ArgumentNullException.ThrowIfNull(tallies);

        // OrderByDescending on a bool puts known-local speakers first. Example: speaker 1 with 30
        // s mic and speaker 2 named "me" with 10 s both qualify. Speaker 2 ranks first despite
        // less mic time, so Rename is false and ConfirmRecognised is true. Example: two unknown
        // speakers have 20 s each, with first lines at 5 s and 12 s. The one starting at 5 s wins.
        List<Tally> qualifying = tallies
            .Where(t => LocalSpeakerRule.IsMostlyMic(t.MicSeconds, t.TaggedSeconds))
            .OrderByDescending(IsKnownLocal)
            .ThenByDescending(t => t.MicSeconds)
            .ThenBy(t => t.FirstLineStart)
            .ThenBy(t => t.SpeakerId)
            .ToList();

        // Reached when no tally passes the mostly-mic test, including when the input is empty.
        if (qualifying.Count == 0)
        {
            return new Decision(null, Rename: false, Array.Empty<Tally>());
        }

        Tally local = qualifying[0];
        // Rename is true only for a "Speaker N" style name. The remaining qualifiers are re-sorted
        // by id so the report lists them in a stable order, independent of rank.
        return new Decision(
            local,
            Rename: IsDefaultName(local.Name),
            OtherMicSide: qualifying.Skip(1).OrderBy(t => t.SpeakerId).ToList());
    }
}
