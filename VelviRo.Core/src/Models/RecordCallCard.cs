namespace VelviRo.Core.Models;

/// <summary>
/// Which transcription belongs to a recording, and what its running stage says
/// on the Record card.
/// </summary>
public static class RecordCallCard
{
    /// <summary>
    /// What the button says while a recording processes. Every pipeline stage gets
    /// a line of its own; anything else reads "Working...".
    /// </summary>
    public static string StageText(CallTranscriptionState state) => state switch
    {
        CallTranscriptionState.LoadingModel => "Loading speech model...",
        CallTranscriptionState.LoadingModels => "Downloading speaker models...",
        CallTranscriptionState.ExtractingAudio => "Reading audio...",
        CallTranscriptionState.DetectingVoiceActivity => "Detecting speech...",
        CallTranscriptionState.IdentifyingSpeakers => "Identifying speakers...",
        CallTranscriptionState.Transcribing => "Transcribing...",
        CallTranscriptionState.Cancelling => "Stopping...",
        _ => "Working...",
    };

    /// <summary>
    /// The transcription belonging to a recording: a result with segments whose
    /// source path matches, or failing that one whose file name matches.
    /// </summary>
    public static CallTranscriptionItem? TranscriptFor(
        IReadOnlyList<CallTranscriptionItem> results, string path)
    {
        // The file-name fallback catches a recording whose folder has moved, so the full path no
        // longer matches.
        var name = Path.GetFileName(path);
        // Results without segments are skipped in both passes, so an empty or failed transcription
        // never counts as the recording's transcript. The path comparison ignores case.
        return results.FirstOrDefault(
                   r => r.Segments.Count > 0
                        && string.Equals(r.SourceFilePath, path, StringComparison.OrdinalIgnoreCase))
               ?? results.FirstOrDefault(r => r.Segments.Count > 0 && r.FileName == name);
    }

    /// <summary>
    /// The recording's transcription when it is a different one than
    /// <paramref name="before"/>; otherwise null.
    /// </summary>
    public static CallTranscriptionItem? TranscribedSince(
        IReadOnlyList<CallTranscriptionItem> results, string path, CallTranscriptionItem? before)
    {
        // Reference identity, not content: a fresh result object for the same recording counts as
        // new even if its text is equal.
        var transcript = TranscriptFor(results, path);
        return transcript is not null && !ReferenceEquals(transcript, before) ? transcript : null;
    }
}
