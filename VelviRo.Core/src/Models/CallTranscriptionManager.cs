/*
 * Transcribes one call recording and keeps the files around it current.
 * TranscribeCallWhisperFirstAsync checks the free-tier allowance, then waits for a queue turn,
 * then runs the transcription off the calling thread; on every exit without a committed transcript
 * it lists the recording. Import folders are worked out in two steps: PlanImportFolder decides
 * whether to reuse a folder or allocate one, and OpenImportFolder then opens or allocates it.
 * Recognition audio goes to a temp file first, and later either moves into the item's folder or is
 * deleted. Every folder write is done under _importFolderLock and only while the item is still in
 * Results, so a delete or a rename cannot interleave with it. Renaming a voiceprint decides which
 * linked speakers take the new name.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using VelviRo.Core.Audio;
using VelviRo.Core.Licensing;
using VelviRo.Core.State;
using VelviRo.Core.Transcription;

namespace VelviRo.Core.Models;

/// <summary>
/// Manages call recording import: diarized transcription + speaker management.
/// Handles per-call transcript results, speaker identification, and persistence.
/// </summary>
public sealed partial class CallTranscriptionManager : ObservableObject
{
    // The decode options for the whisper-first call path: beam 5, no translation,
    // non-speech tokens suppressed, permissive decoding, and the configured thread
    // count or the background default.
    internal static TranscriptionOptions BuildWhisperFirstOptions(ModelSettings settings) =>
        settings.ToTranscriptionOptions() with
        {
            BeamSize = 5,
            Translate = false, // transcribe in the language spoken
            SuppressNonSpeechTokens = true,
            PermissiveDecoding = true,
            MaxThreads = settings.OnnxThreadCount > 0
                ? settings.OnnxThreadCount
                : TranscriptionOptions.BackgroundThreadCount,
        };

    /// <summary>
    /// Whisper-first transcription of one call recording: claims the free-tier allowance
    /// and a turn in the pipeline queue, runs the transcription, and lists the recording
    /// when no transcript was committed.
    /// </summary>
    public async Task<CallJobOutcome> TranscribeCallWhisperFirstAsync(
        string filePath,
        Func<string, IProgress<double>, CancellationToken, Task<float[]>> audioExtractor,
        ISpeakerDiarizer diarizer,
        Func<string, CancellationToken, Task<ITranscriptionEngine>> engineFactory,
        CancellationToken ct = default,
        // The recording being re-transcribed; null for an import.
        Guid? replaceItemId = null,
        // The queue's own record of the job, when the caller already holds one.
        PipelineJobTicket? job = null)
    {
        // The selected languages are copied before any await, so the run uses the languages chosen
        // when it was called, even if the selection changes while the job waits for its turn.
        var picked = CallLanguages.ToArray();
        // Free-tier limit, checked before the job claims a turn in the queue: a blocked
        // import never stalls the recordings behind it.
        if (!FeatureGate.Shared.TryClaimTranscriptionSource(filePath))
        {
            _logger.LogInformation("TranscribeCallWhisperFirstAsync blocked by free-tier limit: {FileName}",
                Path.GetFileName(filePath));
            // The paywall request carries the reason that matches this source file.
            FeatureGate.Shared.RequestPaywall(FeatureGate.Shared.PaywallReasonForSource(filePath));
            // A blocked recording is still listed, with the reason passed as text, and the call
            // returns before it ever takes a queue turn.
            await ListRecordingIfUnlistedAsync(filePath,
                "its transcription needs Pro").ConfigureAwait(false);
            return CallJobOutcome.WasBlocked;
        }
        // When the caller holds no ticket, a new one named after the file is made. A false result
        // means the job was cancelled while it waited, so no run took place.
        if (!await AcquirePipelineAsync(job ?? new PipelineJobTicket(Path.GetFileName(filePath)), ct).ConfigureAwait(false))
        {
            await ListRecordingIfUnlistedAsync(filePath,
                    "its queued transcription was cancelled before it started")
                .ConfigureAwait(false);
            return CallJobOutcome.WasCancelled;
        }
        // The value returned here must reach EndJob. The finally below hands it over on every path
        // after the turn was acquired, including exceptions.
        var exited = BeginPipelineExit();
        // The outcome stays WasCancelled unless the run returns one; a run that committed
        // nothing lists the recording, also when it was cancelled.
        var outcome = CallJobOutcome.WasCancelled;
        try
        {
            // If ct is already cancelled when the delegate is due to start, Task.Run throws
            // OperationCanceledException. The catch below handles it and outcome stays
            // WasCancelled. Any other exception still passes through the finally blocks and then
            // propagates.
            outcome = await Task.Run(
                () => RunWhisperFirstJobAsync(filePath, picked, engineFactory, audioExtractor, diarizer,
                    replaceItemId, ct),
                ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // A cancel the user asked for is logged, not reported as an error.
            _logger.LogInformation("Job {FileName} cancelled before its run started", Path.GetFileName(filePath));
        }
        finally
        {
            try
            {
                // An exception thrown by the run also leaves outcome at WasCancelled, which is not
                // Committed, so the recording is listed in that case too.
                if (!outcome.Committed)
                    await ListRecordingIfUnlistedAsync(filePath,
                        "its transcription ended without a transcript").ConfigureAwait(false);
            }
            finally
            {
                // The nested finally releases the job even if listing the recording throws.
                EndJob(exited);
            }
        }
        return outcome;
    }

    /// <summary>
    /// One line describing the decode options, for the debug log.
    /// </summary>
    internal static string DescribeDecode(TranscriptionOptions o) =>
        $"beam={o.BeamSize} temperature={o.Temperature} language={o.Language}";

    /// <summary>
    /// The thin-transcript check: whether a transcript's density against detected speech
    /// is suspicious. A null result means the transcript is not suspicious (too little
    /// speech to judge, or at least 3 characters per speech second). Otherwise the detail
    /// names the possible causes, and spells out when a wrong-language decode is NOT
    /// suspected because the language vote was clear.
    /// </summary>
    internal static string? DescribeThinTranscript(
        double speechSeconds,
        int chars,
        int segments,
        int repeatsRemoved,
        int repeatChars,
        string? language,
        double? voteShare)
    {
        // For example, 60 s of detected speech needs at least 180 characters. A 150-character
        // transcript fails the check and reports 2.50 chars/s.
        const double minCharsPerSecond = 3.0;
        // Too little speech to judge returns null here, before any text is built. So does a
        // density at or above 3 chars/s.
        if (speechSeconds < MinSpeechSecondsForDensity || chars >= speechSeconds * minCharsPerSecond)
            return null;

        // The invariant culture keeps '.' as the decimal separator in the log text on every
        // machine.
        var culture = CultureInfo.InvariantCulture;
        var detail = new StringBuilder();
        detail.Append(string.Create(culture,
            $"Transcript density {chars / speechSeconds:F2} chars/s: {chars} chars in {segments} segment(s) over {speechSeconds:F0}s of detected speech, language '{language}' - below the {minCharsPerSecond:F0} chars/s this check expects (real speech runs at ~13)."));
        if (repeatsRemoved > 0)
        {
            // This shows the density with the repeats restored. Continuing the example, 300
            // removed characters give (150 + 300) / 60 = 7.50 chars/s.
            detail.Append(string.Create(culture,
                $" {repeatsRemoved} repeated segment(s) holding {repeatChars} chars were removed before this count; with them it was {(chars + repeatChars) / speechSeconds:F2} chars/s."));
        }

        // A clear vote counts only when repeats were removed. A null vote share makes the lifted
        // comparison false. With no repeats, a wrong-language decode is always listed as a
        // possible cause, whatever the share.
        var languageTrusted = repeatsRemoved > 0 && voteShare >= 0.5;
        // There are at most three causes, and the silence-or-noise cause is always present.
        var causes = new List<string>(3);
        if (repeatsRemoved > 0)
            causes.Add("the removed repeats (the same words spoken again and again, or the decoder looping)");
        causes.Add("silence or noise the speech detector counted as speech");
        if (!languageTrusted)
            causes.Add("a wrong-language decode (check the 'Language applied' line above)");
        detail.Append(" Possible causes: ").Append(string.Join("; ", causes)).Append('.');

        // For example, 2 repeats removed and a share of 0.82 give two causes (repeats and silence)
        // plus this sentence naming the language and 0.82.
        if (languageTrusted)
        {
            detail.Append(string.Create(culture,
                $" A wrong-language decode is not suspected: the language vote picked '{language}' with a share of {voteShare:F2}."));
        }
        return detail.ToString();
    }

    /// <summary>
    /// Pulls the vote share the summary shows next to <paramref name="code"/>:
    /// <c>"votes en:0,823 nl:0,592"</c> yields 0.823 for en. Either decimal separator
    /// is accepted and parsed culture-invariantly. Null when the summary carries no
    /// row for the code.
    /// </summary>
    internal static double? VoteShareOf(string? summary, string? code)
    {
        // An empty summary or an empty code gives null without running the regex.
        if (string.IsNullOrEmpty(summary) || string.IsNullOrEmpty(code))
            return null;
        // The lookbehind needs whitespace before the code, so a code at the very start of the
        // summary does not match. The lookahead rejects "en:0,823x". Regex.Escape keeps characters
        // in the code literal. A bare integer such as "en:1" has no decimal part and gives null.
        var match = Regex.Match(
            summary, @"(?<=\s)" + Regex.Escape(code) + @":(\d+)[.,](\d+)(?!\S)");
        // The two digit groups are rejoined with '.' so that "0,592" and "0.592" both parse to
        // 0.592.
        return match.Success
            ? double.Parse(
                match.Groups[1].Value + "." + match.Groups[2].Value,
                NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture)
            : null;
    }

    /// <summary>
    /// Returns null when no import folder applies. Otherwise it returns either a reused folder path
    /// or a library to allocate from later. The last argument is whether the folder may claim
    /// recognition audio.
    /// </summary>
    private ImportFolderPlan? PlanImportFolder(string filePath, Guid? replaceItemId)
    {
        // A file already inside the recordings library uses its own folder, so no import folder is
        // planned.
        if (RecordingsLibrary.FolderFor(filePath) != null)
        {
            return null;                                       // a library file
        }

        var startedAt = DateTimeOffset.Now;
        // A re-transcription reuses the folder of the item it replaces, looked up by id in
        // Results. An id not found there gives null and falls through to a new folder.
        var reusedFolderPath = replaceItemId is { } id
            ? Results.FirstOrDefault(r => r.Id == id)?.RecordingFolderPath
            : null;
        // A blank path or a folder that no longer exists falls through to allocating a new one.
        if (!string.IsNullOrWhiteSpace(reusedFolderPath) && Directory.Exists(reusedFolderPath))
        {
            // First fill-in of an existing copy: it will claim the copied recording as its
            // recognition audio when that slot is still free.
            return new ImportFolderPlan(reusedFolderPath, null, startedAt, !new RecordingFolder(reusedFolderPath).HasRecognitionAudio);
        }

        // Only the recordings root is needed here; the folder itself is allocated later,
        // in OpenImportFolder.
        try
        {
            // Opening the library can throw. The catch below turns that into a null plan with a
            // warning.
            var library = OpenImportRecordingsLibrary();
            if (library == null)
            {
                _logger.LogInformation(
                    "voice cache: skipped for {FileName} - no recordings root wired (manager built without settings)",
                    Path.GetFileName(filePath));
                return null;
            }
            // A fresh folder can always claim recognition audio, because nothing is in it yet.
            return new ImportFolderPlan(null, library, startedAt, true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "voice cache: no folder for {FileName} - Re-group will be unavailable for it",
                Path.GetFileName(filePath));
            return null;
        }
    }

    /// <summary>
    /// Turns a plan into a folder. A null plan gives null. A reused folder comes back with
    /// Allocated false, and a newly allocated one with Allocated true.
    /// </summary>
    private ImportFolderTarget? OpenImportFolder(ImportFolderPlan? plan, string filePath)
    {
        if (plan is null)
        {
            return null;
        }

        var reusedFolderPath = plan.ReusedFolderPath;
        // The reused folder is checked again because it may have been removed since planning. In
        // that case a new folder is allocated instead.
        if (reusedFolderPath is { } existingPath && Directory.Exists(existingPath))
        {
            return new ImportFolderTarget(new RecordingFolder(existingPath), false);
        }

        try
        {
            // A reuse plan carries no library, so the library is reopened when its folder has
            // gone.
            var library = plan.Library ?? OpenImportRecordingsLibrary();
            if (library == null)
            {
                return null;
            }
            // The folder is allocated from the import's start time, taken in local time.
            return new ImportFolderTarget(library.AllocateFolder(plan.StartedAt.LocalDateTime), true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "voice cache: no folder for {FileName} - Re-group will be unavailable for it",
                Path.GetFileName(filePath));
            return null;
        }
    }

    /// <summary>
    /// Where recognition audio is staged. Normally the system temp folder; the settable
    /// override lets a test control the location. Null means the temp folder.
    /// </summary>
    internal string? RecognitionStagingDirectoryOverride { get; set; }

    /// <summary>
    /// When no override is set, staging goes to the system temp folder.
    /// </summary>
    private string RecognitionStagingDirectory =>
        RecognitionStagingDirectoryOverride ?? Path.GetTempPath();

    /// <summary>
    /// Writes the mono 16 kHz copy of the recording to a per-import temp file, from where
    /// AdoptStagedRecognitionAudio can move it into the import folder. A staging failure
    /// only logs and returns null - the transcript never depends on it.
    /// </summary>
    private string? StageRecognitionAudio(string filePath, float[] samples, double audioDuration)
    {
        // Returns the staged path, or null on failure. The caller must later either adopt it or
        // discard it.
        var fileName = Path.GetFileName(filePath);
        // This is declared outside the try so the catch can delete a partly written file.
        string? staged = null;
        try
        {
            var directory = RecognitionStagingDirectory;
            Directory.CreateDirectory(directory);
            // A per-import temp name, not RecordingFolder.RecognitionAudioPath: the
            // shared name would let two concurrent imports overwrite each other's
            // staged copy before AdoptStagedRecognitionAudio can move it.
            staged = Path.Combine(
                directory,
                $"elrirex-recognition-{Guid.NewGuid():N}.wav");
            // The samples are written as they are. The log line assumes they are already 16 kHz
            // mono.
            CallAudioRecorder.WriteWav(staged, samples);
            _logger.LogInformation(
                "import folder: recognition audio for {FileName} staged in {Staged} ({Seconds:F1}s, 16 kHz mono) until the job commits",
                fileName, staged, audioDuration);
            return staged;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "import folder: recognition audio for {FileName} not staged - the transcript is unaffected",
                fileName);
            // This runs when the write failed after the name was chosen. If the failure came
            // earlier, staged is still null and the discard does nothing.
            DiscardStagedRecognitionAudio(staged);
            return null;
        }
    }

    /// <summary>
    /// Moves staged recognition audio into the item's folder, as long as the item is
    /// still in the results and the folder has no recognition audio yet. A failure
    /// only logs.
    /// </summary>
    private void AdoptStagedRecognitionAudio(
        CallTranscriptionItem item,
        RecordingFolder folder,
        string staged,
        string filePath,
        double audioDuration)
    {
        // Moves the staged file only while holding _importFolderLock, the same lock
        // DiscardImportFolder and the refreshes take.
        var fileName = Path.GetFileName(filePath);
        try
        {
            lock (_importFolderLock)
            {
                // An item deleted or replaced in the meantime gets no audio. The method returns
                // without touching the staged file.
                if (!Results.Any(r => r.Id == item.Id))
                {
                    return;
                }

                // Audio already in the folder is kept, and the staged copy is not moved over it.
                if (folder.HasRecognitionAudio)
                {
                    return;
                }

                // A false result is logged as a warning and is not thrown.
                if (folder.AdoptRecognitionAudio(staged))
                {
                    _logger.LogInformation(
                        "import folder: recognition audio for {FileName} moved into {Folder} ({Seconds:F1}s, 16 kHz mono)",
                        fileName, folder.Path, audioDuration);
                }
                else
                {
                    _logger.LogWarning(
                        "import folder: recognition audio for {FileName} not moved into {Folder} - the transcript is unaffected",
                        fileName, folder.Path);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "import folder: recognition audio for {FileName} not moved - the transcript is unaffected",
                fileName);
        }
    }

    /// <summary>Deletes a staged copy that will never reach a folder; a temp file
    /// already gone, and a locked one, both log only.</summary>
    private void DiscardStagedRecognitionAudio(string? staged)
    {
        // A null path means nothing was staged, so there is nothing to delete.
        if (staged is null)
        {
            return;
        }
        try
        {
            // The existence check makes a file that is already gone a silent no-op and not an
            // exception.
            if (File.Exists(staged))
            {
                File.Delete(staged);
            }
        }
        catch (Exception ex)
        {
            // A delete failure is logged at Information level and the temp file stays where it is.
            _logger.LogInformation(ex, "import folder: staged audio {Staged} left in the temp folder", staged);
        }
    }

    /// <summary>
    /// The override takes precedence over settings and is used as the exact root. Without either
    /// one there is no library.
    /// </summary>
    private RecordingsLibrary? OpenImportRecordingsLibrary()
    {
        if (_recordingsRootOverride is not null)
        {
            return RecordingsLibrary.AtExactRoot(_recordingsRootOverride);
        }
        if (_appSettings is null)
        {
            return null;                                       // manager built without settings (tests)
        }
        return new RecordingsLibrary(_appSettings.RecordingsRoot);
    }

    /// <summary>
    /// Takes back an import folder: its import artifacts are removed, the original
    /// recording is kept. A failure here only logs.
    /// </summary>
    private void DiscardImportFolder(RecordingFolder folder, string filePath)
    {
        try
        {
            // The keep set compares paths case-insensitively, so the original recording survives
            // even if it sits inside the folder being taken back.
            var keep = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            {
                // Normalised so a different spelling of the same original recording
                // is kept too rather than taken back.
                FullPathOrSelf(filePath),
            };
            RecordingFolder.ImportArtifactRemoval removed;
            // Deletion runs under _importFolderLock so it cannot interleave with an adopt or a
            // refresh of the same folder.
            lock (_importFolderLock)
            {
                removed = folder.DeleteImportArtifacts(keep);
            }
            _logger.LogInformation(
                "import folder for {FileName} not kept: {Removed} file(s) removed, folder removed={FolderRemoved}",
                Path.GetFileName(filePath), removed.Removed, removed.FolderRemoved);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "import folder for {FileName} could not be taken back",
                Path.GetFileName(filePath));
        }
    }

    /// <summary>
    /// GetFullPath can throw on a malformed path. In that case the path is returned unchanged, so
    /// the keep set and the metadata still get a value.
    /// </summary>
    private static string FullPathOrSelf(string path)
    {
        try
        {
            return Path.GetFullPath(path);
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// Rewrites the committed item's copied transcript files (plain text and JSON, and the
    /// original-language pair when asked) and its derived metadata in its import folder,
    /// under the folder lock so a concurrent write and this refresh cannot interleave.
    /// A failure only logs.
    /// </summary>
    private void RefreshImportFolder(
        CallTranscriptionItem item,
        bool rewriteOriginal = false,
        string? primaryLanguage = null,
        DateTimeOffset? startedAt = null)
    {
        try
        {
            // The folder lock is held from the name resolution to the last copy: a rename
            // committed in that gap would otherwise be refreshed under names resolved
            // before it, and a delete would find its folder resolvable after removal.
            lock (_importFolderLock)
            {
                // The check for membership and the writes share one lock, so an item removed
                // before this point is never written back.
                if (!Results.Any(r => r.Id == item.Id))
                {
                    return;      // deleted or superseded before the refresh reached it
                }
                // A null folder means the item has no import folder of its own, so nothing is
                // written.
                var folder = RecordingsLibrary.ImportFolderForItem(item);
                if (folder is null)
                {
                    return;                                    // not one of ours to keep
                }
                // Without a speaker store, the text is rendered with no voiceprint names.
                var speakers = SpeakerStore?.Speakers ?? Array.Empty<PersistentSpeaker>();
                // The single '&' makes both writes run even when the first one fails. The result
                // is true only if every copy succeeded.
                var copied =
                    folder.WriteTranscriptText(FolderTranscriptText(item, speakers, originalLanguage: false))
                    & folder.WriteTranscriptJson(FolderTranscriptJson(item, originalLanguage: false));
                if (rewriteOriginal)
                {
                    // The original-language pair is written only on request and takes part in the
                    // same all-or-nothing result.
                    copied &=
                        folder.WriteTranscriptOriginalText(FolderTranscriptText(item, speakers, originalLanguage: true))
                        & folder.WriteTranscriptOriginalJson(FolderTranscriptJson(item, originalLanguage: true));
                }
                if (!copied)
                {
                    _logger.LogWarning(
                        "import folder: a transcript copy for {FileName} not written to {Folder} - the Library keeps the change",
                        item.FileName, folder.Path);
                }
                // A start time already stored in the folder wins over the one passed in, which
                // wins over the item's timestamp. The item's source path wins over the stored one.
                var existingMetadata = folder.ReadMetadata();
                folder.WriteDerivedMetadata(
                    existingMetadata?.StartedAt ?? startedAt ?? LocalTime(item.Timestamp),
                    item.DurationSeconds,
                    SpeakerIdsInOrder(item).Count,
                    primaryLanguage ?? existingMetadata?.PrimaryLanguage,
                    item.ModelId,
                    item.DiarizationMethod,
                    item.SourceFilePath is { } sourcePath ? FullPathOrSelf(sourcePath) : existingMetadata?.SourceFilePath);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "import folder: copies for {FileName} not refreshed - the Library keeps the change",
                item.FileName);
        }
    }

    /// <summary>
    /// Rewrites the derived <c>metadata.json</c> of a library recording's folder after
    /// transcription: start time, duration, speaker count, primary language, model and
    /// diarization method, keeping the recorded start, duration and source path where the
    /// file already has them. A metadata.json that cannot be read or has no valid schema
    /// version is left as it is. A failed write logs only.
    /// </summary>
    private void RefreshRecordingMetadata(CallTranscriptionItem item, string filePath, string? primaryLanguage)
    {
        try
        {
            // Only library recordings are handled here. Imports are refreshed by
            // RefreshImportFolder.
            var folder = RecordingsLibrary.FolderFor(filePath);
            if (folder is null)
            {
                return;
            }
            lock (_importFolderLock)
            {
                if (!Results.Any(r => r.Id == item.Id))
                {
                    return;      // deleted or superseded before the refresh reached it
                }
                var existing = folder.ReadMetadata();
                // A metadata.json that exists but cannot be read or has a schema below 1 is left
                // untouched. A missing file is written fresh.
                if (File.Exists(folder.MetadataPath)
                    && (existing is null || existing.SchemaVersion < 1))
                {
                    _logger.LogInformation(
                        "recording folder: metadata.json next to {FileName} was not written by Elrirex (or cannot be read) - left as it is",
                        item.FileName);
                    return;
                }
                // Recorded values win: the existing start time, then a time taken from the path,
                // then the item timestamp. The existing duration wins over the item's. The source
                // path is only ever the existing one.
                var written = folder.WriteDerivedMetadata(
                    existing?.StartedAt ?? LocalTime(RecordedAtFromPath(filePath) ?? item.Timestamp),
                    existing?.DurationSeconds ?? item.DurationSeconds,
                    SpeakerIdsInOrder(item).Count,
                    primaryLanguage ?? existing?.PrimaryLanguage,
                    item.ModelId,
                    item.DiarizationMethod,
                    existing?.SourceFilePath,
                    attemptedTranscription: true);
                // The log reports what the written metadata says, not what was passed in.
                _logger.LogInformation(
                    "recording folder: metadata.json for {FileName} updated after transcription - HasTranscript={HasTranscript}, HasEmbeddings={HasEmbeddings}, {Speakers} speaker(s)",
                    item.FileName, written.HasTranscript, written.HasEmbeddings, written.SpeakerCount);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "recording folder: metadata.json for {FileName} not updated - the transcript is unaffected",
                item.FileName);
        }
    }

    /// <summary>
    /// Refreshes the import-folder transcripts of every recording that links a speaker to
    /// <paramref name="voiceprintId"/>, by segment or by a confirmed cluster. Returns the
    /// number of folders refreshed; a failure only logs.
    /// </summary>
    public int RefreshFolderTranscriptsForVoiceprint(Guid voiceprintId)
    {
        var refreshed = 0;
        try
        {
            // Results are loaded before scanning, so a call made before any other access still
            // finds the recordings.
            EnsureLoaded();
            foreach (var item in Results)
            {
                // An item counts as linked through any of its segments or through a confirmed
                // cluster that points at this voiceprint.
                var linked = item.Segments.Any(s => s.PersistentSpeakerId == voiceprintId)
                    || (item.ConfirmedClusters?.ContainsValue(voiceprintId) ?? false);
                // The count is of items handed to RefreshImportFolder. That method can return
                // early or log a failure, so a counted item is not proof that a write happened.
                if (linked && RecordingsLibrary.ImportFolderForItem(item) != null)
                {
                    RefreshImportFolder(item);
                    refreshed++;
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "import folders for voiceprint {Voiceprint}: {Refreshed} refreshed before a failure - the Library keeps the change",
                voiceprintId, refreshed);
        }
        return refreshed;
    }

    /// <summary>
    /// Renames a voiceprint from the Speakers page. Speakers in recordings that still show
    /// the voiceprint's old name take the new one; speakers named otherwise in their
    /// recording keep their name.
    /// </summary>
    public VoiceprintRenameOutcome RenameVoiceprint(Guid voiceprintId, string newName)
    {
        // Results are loaded first so that every recording is checked for carriers.
        EnsureLoaded();
        var store = SpeakerStore;
        if (store is null)
        {
            _logger.LogInformation(
                "Speaker rename: Speakers page rename of voiceprint {Voiceprint} not applied - no voiceprint store wired",
                voiceprintId);
            // Without a store, the default outcome is returned.
            return default;
        }

        // The old name and its carriers are gathered before Rename, while the speakers still show
        // the old name.
        var voiceprint = store.Speakers.FirstOrDefault(v => v.Id == voiceprintId);
        var oldName = voiceprint?.DisplayName;
        var carriers = voiceprint is null ? null : SpeakersShowingVoiceprintName(voiceprintId, oldName, null);
        // Local-user status is read before the rename and set again after it.
        var wasLocalUser = IsLocalUserVoiceprint(voiceprint);
        // The checks short-circuit in order: an unknown voiceprint (carriers is null), then a name
        // that is not real, then a refusal from the store. Each one ends the rename unchanged.
        if (carriers is null || !PersistentSpeakerStore.HasRealName(newName) || !store.Rename(voiceprintId, newName))
        {
            _logger.LogInformation(
                "Speaker rename: Speakers page rename of voiceprint {Voiceprint} refused - {Reason}",
                voiceprintId, carriers is null ? "no such voiceprint" : "not a name (empty or \"Speaker N\")");
            // A refused rename reports no followers and no kept names, but still reports how many
            // recordings are linked.
            return new VoiceprintRenameOutcome(false, 0, 0, carriers?.Recordings ?? 0);
        }

        if (wasLocalUser)
        {
            store.MarkLocalUser(voiceprintId);
        }
        // Only the followers collected before the rename take the new name.
        var followed = AdoptVoiceprintName(store, voiceprintId, carriers.Followers, false);
        _logger.LogInformation(
            "Speaker rename: Speakers page renamed voiceprint {Voiceprint} (was {Was}) - in {Recordings} recording(s), {Followed} speaker(s) showing the old name took the new one, {Kept} kept a name given in that recording",
            voiceprintId, PersistentSpeakerStore.HasRealName(oldName) ? "named" : "unnamed",
            carriers.Recordings, followed, carriers.Kept);
        return new VoiceprintRenameOutcome(true, followed, carriers.Kept, carriers.Recordings);
    }

    /// <summary>
    /// The named speakers linked to a voiceprint: those showing its old name follow a
    /// rename, the others are counted as kept. Also counts the recordings linked at all.
    /// </summary>
    private VoiceprintNameCarriers SpeakersShowingVoiceprintName(Guid voiceprintId, string? oldName, Guid? exceptItemId)
    {
        var followers = new List<(CallTranscriptionItem Item, SpeakerProfile Speaker)>();
        var kept = 0;
        var recordings = 0;
        // When the old name is not real, nobody follows. Every named linked speaker is counted as
        // kept.
        var oldNameIsReal = PersistentSpeakerStore.HasRealName(oldName);
        foreach (var item in Results)
        {
            // The item passed as exceptItemId is skipped entirely and is not counted as a linked
            // recording.
            if (item.Id == exceptItemId)
            {
                continue;
            }
            var clusters = ClustersLinkedTo(item, voiceprintId);
            if (clusters.Count == 0)
            {
                continue;
            }
            // A recording counts once, however many of its speakers are linked.
            recordings++;
            foreach (var speaker in item.Speakers)
            {
                // Unnamed linked speakers are neither followers nor kept.
                if (!clusters.Contains(speaker.Id) || !PersistentSpeakerStore.HasRealName(speaker.Name))
                {
                    continue;
                }
                // For example, with an old name "Anna", a linked speaker showing Anna follows the
                // rename, and a linked speaker named Ben in that recording is counted as kept.
                if (oldNameIsReal && IsSameVoiceprintName(speaker.Name, oldName))
                {
                    followers.Add((item, speaker));
                }
                else
                {
                    kept++;
                }
            }
        }
        return new VoiceprintNameCarriers(followers, kept, recordings);
    }

    /// <summary>
    /// The cluster ids of an item linked to a voiceprint, by its segments or by a
    /// confirmed cluster.
    /// </summary>
    private static HashSet<int> ClustersLinkedTo(CallTranscriptionItem item, Guid voiceprintId)
    {
        // Segment links are collected first. Confirmed clusters are then added to the same set, so
        // a cluster linked both ways appears once.
        var clusters = item.Segments
            .Where(s => s.PersistentSpeakerId == voiceprintId)
            .Select(s => s.SpeakerId)
            .ToHashSet();
        if (item.ConfirmedClusters is { } confirmed)
        {
            foreach (var (clusterId, confirmedVoiceprint) in confirmed)
            {
                if (confirmedVoiceprint == voiceprintId)
                {
                    clusters.Add(clusterId);
                }
            }
        }
        return clusters;
    }
}
