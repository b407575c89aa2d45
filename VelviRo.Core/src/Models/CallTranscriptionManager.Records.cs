using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using VelviRo.Core.Transcription;

namespace VelviRo.Core.Models;

public sealed partial class CallTranscriptionManager : ObservableObject
{
    /// <summary>
    /// What became of one speaker that diarisation could not name - the user seen
    /// alone on their own microphone, which is about to be marked as the local
    /// user.
    /// </summary>
    public readonly record struct RecognisedLocalUserResult(
        int SpeakerId,
        RecognisedLocalUserOutcome Outcome,
        Guid? Voiceprint = null,
        bool MarkedNow = false)
    {
        /// <summary>Did the speaker end up marked as the local user (saved)?</summary>
        public bool SavedRecording => Outcome is RecognisedLocalUserOutcome.Confirmed or RecognisedLocalUserOutcome.AlreadyConfirmed;

        /// <summary>
        /// Builds a one-line, human-readable account of this result, with no side effects.
        /// </summary>
        public string Describe()
        {
            // MarkedNow only changes the wording of the two confirmed outcomes; the other outcomes
            // never use this phrase.
            string mark = MarkedNow ? "now marked as the local user" : "already marked as the local user";
            // The default arm covers every outcome not listed, so a newly added outcome still gets
            // a description instead of an exception.
            return Outcome switch
            {
                RecognisedLocalUserOutcome.Confirmed       => $"speaker {SpeakerId} confirmed to its voiceprint {Voiceprint}, {mark}",
                RecognisedLocalUserOutcome.AlreadyConfirmed => $"speaker {SpeakerId} was already confirmed to its voiceprint {Voiceprint}, {mark}",
                RecognisedLocalUserOutcome.NoVoiceprint    => $"speaker {SpeakerId} left unconfirmed - it is bound to no voiceprint",
                RecognisedLocalUserOutcome.NotTheLocalUser => $"speaker {SpeakerId} left unconfirmed - its voiceprint {Voiceprint} is not the local user's",
                RecognisedLocalUserOutcome.NamedOtherwise  => $"speaker {SpeakerId} left unconfirmed - its name is not its voiceprint's",
                RecognisedLocalUserOutcome.AnotherSpeakerConfirmed => $"speaker {SpeakerId} left unconfirmed - another speaker of this recording is confirmed to voiceprint {Voiceprint}",
                RecognisedLocalUserOutcome.Failed          => $"speaker {SpeakerId} not confirmed - the voiceprint store or the save failed (see the warning)",
                _ => $"speaker {SpeakerId} left unconfirmed - no voiceprint store, or the recording or the speaker is gone",
            };
        }
    }

    /// <summary>
    /// What a voiceprint rename did: whether the voiceprint was renamed, how many
    /// transcript labels followed the new name, how many were kept, and across how
    /// many recordings.
    /// </summary>
    public readonly record struct VoiceprintRenameOutcome(
        bool Renamed,
        int Followed,
        int Kept,
        int Recordings);

    /// <summary>
    /// The transcripts still carrying a voiceprint's name: the speaker profiles
    /// that follow a rename, the labels kept, and the recordings involved.
    /// </summary>
    private sealed record VoiceprintNameCarriers(
        List<(CallTranscriptionItem Item, SpeakerProfile Profile)> Followers,
        int Kept,
        int Recordings);

    /// <summary>
    /// One transcript folder's transcript file: its segments and its speakers.
    /// </summary>
    private sealed class FolderTranscriptFile
    {
        /// <summary>
        /// Initialised to an empty list so a transcript file missing the key deserialises to no
        /// segments rather than null.
        /// </summary>
        public List<FolderTranscriptSegment> Segments { get; init; } = new();
        /// <summary>
        /// Same for speakers: an absent array leaves an empty list, and callers can iterate without
        /// a null check.
        /// </summary>
        public List<FolderTranscriptSpeaker> Speakers { get; init; } = new();
    }

    /// <summary>
    /// One segment as the manager expects it - same fields as
    /// <see cref="VelviRo.Core.Transcription.TranscriptionSegment"/> plus an
    /// <see cref="Id"/> and the persisted-speaker bookkeeping
    /// (<see cref="PersistentSpeakerId"/> / <see cref="SourceTrack"/>).
    /// </summary>
    private sealed class FolderTranscriptSegment
    {
        /// <summary>
        /// Times are in seconds as doubles; the shown code does not enforce StartTime &lt;=
        /// EndTime.
        /// </summary>
        public double StartTime { get; init; }
        public double EndTime { get; init; }
        public string Text { get; init; } = string.Empty;
        /// <summary>
        /// Refers to a FolderTranscriptSpeaker.Id in the same file; nothing here checks that the
        /// speaker exists.
        /// </summary>
        public int SpeakerId { get; init; }
        public string? TranslatedText { get; init; }
        /// <summary>
        /// A segment missing this field deserialises to Guid.Empty, so every such segment shares
        /// one id.
        /// </summary>
        public Guid Id { get; init; }

        /// <summary>
        /// Both bookkeeping fields are nullable, so files written without them still load.
        /// </summary>
        public Guid? PersistentSpeakerId { get; init; }
        public string? SourceTrack { get; init; }
    }

    /// <summary>
    /// One speaker entry of a transcript file; the sample times mark a stretch of audio for that
    /// speaker.
    /// </summary>
    private sealed class FolderTranscriptSpeaker
    {
        public int Id { get; init; }
        public string Name { get; init; } = string.Empty;
        public string Color { get; init; } = string.Empty;
        public double SampleStartTime { get; init; }
        public double SampleEndTime { get; init; }
    }

    /// <summary>
    /// The plan for importing a folder: the recording folder to reuse (null when
    /// none qualifies and a new one is created), the matched library record, the
    /// recording's start and whether recognition audio is needed.
    /// </summary>
    private sealed partial record ImportFolderPlan;

    /// <summary>
    /// Mutable with setters so it can be round-tripped through JSON.
    /// </summary>
    internal sealed class RemovedRecording
    {
        /// <summary>
        /// The recording's folder name as it was under the library.
        /// </summary>
        public string Folder { get; set; } = string.Empty;

        /// <summary>
        /// Kept in UTC so the value does not depend on the machine's time zone.
        /// </summary>
        public DateTime RemovedAtUtc { get; set; }
    }

    /// <summary>
    /// A settled transcript's results: the generation it was taken at and its JSON.
    /// </summary>
    private sealed record ResultsSnapshot(long Generation, string Json);
}
