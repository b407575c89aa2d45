using System.Buffers;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using VelviRo.Core.Audio;
using VelviRo.Core.Licensing;
using VelviRo.Core.State;
using VelviRo.Core.Transcription;
using Microsoft.Extensions.Logging;

namespace VelviRo.Core.Models;

public sealed partial class CallTranscriptionManager : ObservableObject
{
    public async Task<CallJobOutcome> TranscribeCallWhisperFirstAsync(
        string filePath,
        Func<string, IProgress<double>?, CancellationToken, Task<float[]>> audioExtractor,
        ISpeakerDiarizer diarizer,
        Func<string, CancellationToken, Task<ITranscriptionEngine>> engineFactory,
        CancellationToken ct = default,
        Guid? replaceItemId = null,
        PipelineJobTicket? job = null)
    {
        // The language selection is copied before anything awaits, so a later change to
        // CallLanguages cannot alter what this job runs with.
        var picked = CallLanguages.ToArray();
        // The free-tier claim comes before queueing, so a blocked file never takes a pipeline
        // slot; a blocked file is still put in the library so it is not lost.
        if (!FeatureGate.Shared.TryClaimTranscriptionSource(filePath))
        {
            _logger.LogInformation("TranscribeCallWhisperFirstAsync blocked by free-tier limit: {FileName}", Path.GetFileName(filePath));
            FeatureGate.Shared.RequestPaywall(FeatureGate.Shared.PaywallReasonForSource(filePath));
            await ListRecordingIfUnlistedAsync(filePath, "its transcription needs Pro").ConfigureAwait(false);
            return CallJobOutcome.WasBlocked;
        }
        // A caller-supplied ticket is used as is; otherwise a ticket named after the file is made
        // here.
        var jobTicket = job ?? new PipelineJobTicket(Path.GetFileName(filePath));
        // A false result means the wait for the pipeline ended without a slot, reported as a
        // cancellation; no pipeline exit has begun yet, so EndJob must not run on this path.
        if (!await AcquirePipelineAsync(jobTicket, ct).ConfigureAwait(false))
        {
            await ListRecordingIfUnlistedAsync(filePath, "its queued transcription was cancelled before it started").ConfigureAwait(false);
            return CallJobOutcome.WasCancelled;
        }
        // Once the pipeline is held, the outer finally always calls EndJob with this value,
        // whatever the run does.
        var exited = BeginPipelineExit();
        try
        {
        // Stays WasCancelled when the run never starts or is cancelled, so the finally below
        // treats it as uncommitted.
        var outcome = CallJobOutcome.WasCancelled;
        try
        {
            // The run goes to the thread pool so the synchronous parts of the pipeline do not hold
            // the caller's context.
            outcome = await Task.Run(
            () => RunWhisperFirstAsync(filePath, audioExtractor, diarizer, engineFactory, picked, ct, replaceItemId),
            ct).ConfigureAwait(false);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            _logger.LogInformation("Job {FileName} cancelled before its run started", Path.GetFileName(filePath));
        }
        finally
        {
            // Any outcome without a committed transcript, including cancellation and exceptions
            // that pass through, puts the recording back in the library before the exception or
            // result leaves.
            if (!outcome.Committed)
            {
                await ListRecordingIfUnlistedAsync(filePath, "its transcription ended without a transcript").ConfigureAwait(false);
            }
        }
        return outcome;
        }
        finally
        {
            EndJob(exited);
        }
    }

    /// <summary>
    /// Returns null when the transcript is not thin: under MinSpeechSecondsForDensity of speech, or
    /// at least 3 chars per second. Example: 60 s of speech with 120 chars gives 2.00 chars/s and
    /// yields a description; with 180 chars it yields null.
    /// </summary>
    internal static string? DescribeThinTranscript(double speechSeconds, int chars, int segments, int repeatsRemoved, int repeatChars, string language, double? voteShare)
    {
        // The speech minimum also keeps the divisions below away from zero or near-zero durations.
        if (speechSeconds < MinSpeechSecondsForDensity
            || chars >= speechSeconds * 3)
        {
            return null;
        }
        // Invariant culture keeps the decimal point fixed in the log text whatever the machine's
        // locale.
        var inv = System.Globalization.CultureInfo.InvariantCulture;
        var cue = new System.Text.StringBuilder();
        cue.Append(string.Create(
            inv,
            $"Transcript density {chars / speechSeconds:F2} chars/s: {chars} chars in {segments} segment(s) over {speechSeconds:F0}s of detected speech, language '{language}' - below the {3.0:F0} chars/s this check expects (real speech runs at ~13)."));
        if (repeatsRemoved > 0)
        {
            // The rate with repeats added back shows what the removal cost; with 120 chars, 60
            // chars removed and 60 s it reads 3.00 chars/s.
            cue.Append(string.Create(
                inv,
                $" {repeatsRemoved} repeated segment(s) holding {repeatChars} chars were removed before this count; with them it was {(chars + repeatChars) / speechSeconds:F2} chars/s."));
        }
        // A wrong-language cause is dropped only when repeats were removed and the vote share is
        // known and at least 0.5; a null share never counts as a low-risk vote.
        var lowVote = repeatsRemoved > 0 && voteShare is >= 0.5;
        var reasons = new List<string>(3);
        if (repeatsRemoved > 0)
        {
            // The listed causes follow this order: removed repeats, false speech detection, then
            // wrong language.
            reasons.Add("the removed repeats (the same words spoken again and again, or the decoder looping)");
        }
        reasons.Add("silence or noise the speech detector counted as speech");
        if (!lowVote)
        {
            reasons.Add("a wrong-language decode (check the 'Language applied' line above)");
        }
        cue.Append(" Possible causes: ").Append(string.Join("; ", reasons)).Append('.');
        if (lowVote)
        {
            cue.Append(string.Create(
                inv,
                $" A wrong-language decode is not suspected: the language vote picked '{language}' with a share of {voteShare:F2}."));
        }
        return cue.ToString();
    }

    /// <summary>
    /// Finds "code:share" in a vote summary, for example " en:0.82" gives 0.82; a comma separator
    /// as in "en:0,82" is read the same way. Returns null for an empty summary or code, or when no
    /// whitespace-preceded, whitespace-ended match exists.
    /// </summary>
    internal static double? VoteShareOf(string? summary, string code)
    {
        if (string.IsNullOrEmpty(summary) || string.IsNullOrEmpty(code))
            return null;
        // The code is escaped so characters such as '-' in a language code match literally; the
        // lookbehind stops "en" from matching inside "xen:0.5".
        var match = System.Text.RegularExpressions.Regex.Match(
            summary,
            @"(?<=\s)" + System.Text.RegularExpressions.Regex.Escape(code) + @":(\d+)[.,](\d+)(?!\S)");
        if (!match.Success)
            return null;
        // The two digit groups are rejoined with '.' and parsed invariantly, so the result does
        // not depend on the current locale.
        return double.Parse(
            match.Groups[1].Value + "." + match.Groups[2].Value,
            System.Globalization.NumberStyles.AllowDecimalPoint,
            System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Whether an upload needs the recording library's import-folder path:
    /// it is not already in a recording's own folder. A replaced item's
    /// existing folder is reused; otherwise the plan names the library to
    /// allocate in later and reserves no folder yet.
    /// </summary>
    private ImportFolderPlan? PlanImportFolder(string filePath, Guid? replaceItemId)
    {
        // A recording already in its own folder needs no import folder.
        if (RecordingsLibrary.FolderFor(filePath) != null)
        {
            return null;
        }
        var startedAt = DateTimeOffset.Now;
        // Only a replaced item's folder is reused, and only while it still exists on disk.
        var created = replaceItemId is { } groupId
            ? Results.FirstOrDefault(r => r.Id == groupId)?.RecordingFolderPath
            : null;
        if (!string.IsNullOrWhiteSpace(created) && Directory.Exists(created))
        {
            // A reused folder takes the recognition audio only if it does not hold some already.
            return new ImportFolderPlan(created, null, startedAt, !new RecordingFolder(created).HasRecognitionAudio);
        }
        try
        {
            var library = OpenImportRecordingsLibrary();
            if (library is null)
            {
                _logger.LogInformation("voice cache: skipped for {FileName} - no recordings root wired (manager built without settings)", Path.GetFileName(filePath));
                return null;
            }
            // A new folder always takes the recognised audio.
            return new ImportFolderPlan(null, library, startedAt, true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "voice cache: no folder for {FileName} - Re-group will be unavailable for it", Path.GetFileName(filePath));
            return null;
        }
    }

    private ImportFolderTarget? OpenImportFolder(ImportFolderPlan? plan, string filePath)
    {
        if (plan is null)
        {
            return null;
        }
        // A reused folder that has since vanished falls through to allocating a new one.
        if (plan.ReusedFolderPath is { } created && Directory.Exists(created))
        {
            return new ImportFolderTarget(new RecordingFolder(created), false);
        }
        try
        {
            // The plan's library is reopened when none was kept; allocation happens only here, at
            // the plan's start time, so planning alone never creates a folder.
            var library = plan.Library ?? OpenImportRecordingsLibrary();
            return library is null
                ? null
                : new ImportFolderTarget(library.AllocateFolder(plan.StartedAt.LocalDateTime), true);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "voice cache: no folder for {FileName} - Re-group will be unavailable for it", Path.GetFileName(filePath));
            return null;
        }
    }

    /// <summary>
    /// Folder the recognition-audio copy is staged in; when null the temp
    /// folder is used.
    /// </summary>
    internal string? RecognitionStagingDirectoryOverride { get; set; }

    private string RecognitionStagingDirectory => RecognitionStagingDirectoryOverride ?? Path.GetTempPath();

    /// <summary>
    /// Writes the recognizer's input as 16 kHz mono audio into a uniquely
    /// named staging file and returns its path. Any error is logged, the
    /// partial copy is discarded and null is returned - a failure here never
    /// fails the transcription.
    /// </summary>
    private string StageRecognitionAudio(string filePath, float[] samples, double audioDuration)
    {
        var fileName = Path.GetFileName(filePath);
        string? staged = null;
        try
        {
            var directory = RecognitionStagingDirectory;
            Directory.CreateDirectory(directory);
            // A fresh GUID in the name keeps concurrent jobs from sharing a staging file.
            staged = Path.Combine(directory, $"elrirex-recognition-{Guid.NewGuid():N}.wav");
            CallAudioRecorder.WriteWav(staged, samples);
            _logger.LogInformation("import folder: recognition audio for {FileName} staged in {Staged} ({Seconds:F1}s, 16 kHz mono) until the job commits", fileName, staged, audioDuration);
            return staged;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "import folder: recognition audio for {FileName} not staged - the transcript is unaffected", fileName);
            // Removes a partly written file before returning; staged is still null when the
            // failure came before a path was chosen.
            DiscardStagedRecognitionAudio(staged);
            return null!;
        }
    }

    /// <summary>
    /// Hands a staged recognition-audio copy over to the import folder, as
    /// long as the item is still among the results and the folder holds no
    /// recognition audio yet. A failure is logged and leaves the transcript
    /// unaffected.
    /// </summary>
    private void AdoptStagedRecognitionAudio(CallTranscriptionItem item, RecordingFolder folder, string staged, string filePath, double audioDuration)
    {
        var fileName = Path.GetFileName(filePath);
        try
        {
            lock (_importFolderLock)
            {
                // The upload was replaced while the move waited on the lock:
                // never attach audio to a folder nothing refers to.
                if (!Results.Any(r => r.Id == item.Id))
                {
                    return;
                }
                if (folder.HasRecognitionAudio)
                {
                    // The folder already holds recognition audio.
                    return;
                }
                // Ownership of the staged file passes to the folder only when this returns true.
                if (folder.AdoptRecognitionAudio(staged))
                {
                    _logger.LogInformation("import folder: recognition audio for {FileName} moved into {Folder} ({Seconds:F1}s, 16 kHz mono)", fileName, folder.Path, audioDuration);
                }
                else
                {
                    _logger.LogWarning("import folder: recognition audio for {FileName} not moved into {Folder} - the transcript is unaffected", fileName, folder.Path);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "import folder: recognition audio for {FileName} not moved - the transcript is unaffected", fileName);
        }
    }

    private void DiscardStagedRecognitionAudio(string? staged)
    {
        if (staged is null)
        {
            return;
        }
        try
        {
            // Delete failures are only logged, so discarding never throws.
            if (File.Exists(staged))
            {
                File.Delete(staged);
            }
        }
        catch (Exception ex)
        {
            _logger.LogInformation(ex, "import folder: staged audio {Staged} left in the temp folder", staged);
        }
    }

    /// <summary>
    /// Writes this uploaded file's voice cache into its recording folder.
    /// A recording that already lives in its own folder is written there and
    /// no path is returned; otherwise the import folder receives it and its
    /// path is returned once written.
    /// </summary>
    private async Task<string?> WriteVoiceCacheAsync(string filePath, ImportFolderTarget? import, ISpeakerDiarizer diarizer)
    {
        // A linked recording's folder is written but its path is not returned, since it is not an
        // import folder.
        if (RecordingsLibrary.FolderFor(filePath) is { } linkedFolder)
        {
            await WriteUploadVoiceCacheAsync(linkedFolder);
            return null;
        }
        if (import is null)
        {
            return null;
        }

        var folder = import.Folder;
        if (await WriteUploadVoiceCacheAsync(folder))
        {
            _logger.LogInformation("voice cache for {FileName} written to {Folder}", Path.GetFileName(filePath), folder.Path);
            return folder.Path;
        }
        // A reused folder keeps its earlier verdict; a freshly allocated one
        // is not reported.
        return import.Allocated ? null : folder.Path;

        async Task<bool> WriteUploadVoiceCacheAsync(RecordingFolder target)
        {
            // A folder that already has speaker artifacts is refreshed rather than rediarized.
            if (target.HasSpeakerArtifacts)
            {
                await RefreshLinkedVoiceCacheAsync(target).ConfigureAwait(false);
                return true;
            }
            var written = await SpeakerTranscriptWriter
                .WriteVoiceprintedTranscriptAsync(target, filePath, diarizer, _logger)
                .ConfigureAwait(false);
            SpeakerTranscriptWriter.WriteUploadSpeakerClips(target, written, filePath, _logger);
            return written;
        }
    }

    private RecordingsLibrary? OpenImportRecordingsLibrary()
    {
        // An explicit root override wins over settings; with neither there is no library and
        // import folders are skipped.
        if (_recordingsRootOverride != null)
        {
            return RecordingsLibrary.AtExactRoot(_recordingsRootOverride);
        }
        if (_appSettings == null)
        {
            return null;
        }
        return new RecordingsLibrary(_appSettings.RecordingsRoot);
    }

    /// <summary>
    /// Takes back the import artifacts a run left in a recording folder,
    /// sparing the recording itself.
    /// </summary>
    private void DiscardImportFolder(RecordingFolder folder, string filePath)
    {
        try
        {
            var trackCopy = FullPathOrSelf(filePath);
            // The recording's own full path is kept, so only the run's artifacts are deleted; the
            // comparison ignores case.
            var kept = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { trackCopy };
            RecordingFolder.ImportArtifactRemoval removal;
            lock (_importFolderLock)
            {
                removal = folder.DeleteImportArtifacts(kept);
            }
            _logger.LogInformation(
                "import folder for {FileName} not kept: {Removed} file(s) removed, folder removed={FolderRemoved}",
                Path.GetFileName(filePath), removal.Removed, removal.FolderRemoved);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "import folder for {FileName} could not be taken back", Path.GetFileName(filePath));
        }
    }

    private static string FullPathOrSelf(string path)
    {
        try
        {
            // An unresolvable path is used as given, so the callers' logging and metadata paths
            // never throw for it.
            return Path.GetFullPath(path);
        }
        catch
        {
            return path;
        }
    }

    /// <summary>
    /// Rewrites an upload's folder artifacts - transcript copies and derived
    /// metadata - so the folder holds what the user sees. Skipped when the
    /// item is no longer among the results.
    /// </summary>
    private void RefreshImportFolder(CallTranscriptionItem item, bool rewriteOriginal = false, string? primaryLanguage = null, DateTimeOffset? startedAt = null)
    {
        try
        {
            // The shared lock keeps this rewrite from racing with audio adoption, discard, and
            // other refreshes of the same folder.
            lock (_importFolderLock)
            {
                if (!Results.Any(r => r.Id == item.Id))
                {
                    return;
                }
                var folder = RecordingsLibrary.ImportFolderForItem(item);
                if (folder is null)
                {
                    // No import folder for this item.
                    return;
                }
                var speakerProfiles = SpeakerStore?.Speakers ?? Array.Empty<PersistentSpeaker>();
                // A single '&' runs both writes even when the first fails, so one failed copy does
                // not skip the other.
                var wroteCopies = folder.WriteTranscriptText(FolderTranscriptText(item, speakerProfiles, original: false))
                    & folder.WriteTranscriptJson(FolderTranscriptJson(item, original: false));
                if (rewriteOriginal)
                {
                    wroteCopies &= folder.WriteTranscriptOriginalText(FolderTranscriptText(item, speakerProfiles, original: true))
                        & folder.WriteTranscriptOriginalJson(FolderTranscriptJson(item, original: true));
                }
                if (!wroteCopies)
                {
                    _logger.LogWarning("import folder: a transcript copy for {FileName} not written to {Folder} - the Library keeps the change", item.FileName, folder.Path);
                }
                var existing = folder.ReadMetadata();
                var metadata = folder.WriteDerivedMetadata(
                    existing?.StartedAt ?? startedAt ?? LocalTime(item.Timestamp),
                    item.DurationSeconds,
                    SpeakerIdsInOrder(item).Count,
                    primaryLanguage ?? existing?.PrimaryLanguage,
                    item.ModelId,
                    item.DiarizationMethod,
                    item.SourceFilePath is { } path ? FullPathOrSelf(path) : existing?.SourceFilePath,
                    hasEmbeddings: false);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "import folder: copies for {FileName} not refreshed - the Library keeps the change", item.FileName);
        }
    }

    /// <summary>
    /// Keeps a linked recording's own folder metadata file in step with the
    /// item that was just committed. Preserves the recording's start time,
    /// duration and source path when a metadata file exists; a metadata file
    /// that cannot be read or was written by an older schema is left in
    /// place untouched.
    /// </summary>
    private void RefreshRecordingMetadata(CallTranscriptionItem item, string filePath, string? primaryLanguage)
    {
        try
        {
            var folder = RecordingsLibrary.FolderFor(filePath);
            if (folder is null)
            {
                return;
            }
            lock (_importFolderLock)
            {
                // A replacement committed while this waited on the lock owns
                // the folder now; the displaced run must not rewrite it.
                if (!Results.Any(r => r.Id == item.Id))
                {
                    return;
                }
                var current = folder.ReadMetadata();
                // Only an unreadable file or one below schema version 1 is left alone; a missing
                // file is created.
                if (File.Exists(folder.MetadataPath)
                    && (current is null || current.SchemaVersion < 1))
                {
                    _logger.LogInformation(
                        "recording folder: metadata.json next to {FileName} was not written by Elrirex (or cannot be read) - left as it is",
                        item.FileName);
                    return;
                }
                var metadata = folder.WriteDerivedMetadata(
                    current?.StartedAt ?? LocalTime(RecordedAtFromPath(filePath) ?? item.Timestamp),
                    current?.DurationSeconds ?? item.DurationSeconds,
                    SpeakerIdsInOrder(item).Count,
                    primaryLanguage ?? current?.PrimaryLanguage,
                    item.ModelId,
                    item.DiarizationMethod,
                    current?.SourceFilePath,
                    hasEmbeddings: true);
                _logger.LogInformation(
                    "recording folder: metadata.json for {FileName} updated after transcription - HasTranscript={HasTranscript}, HasEmbeddings={HasEmbeddings}, {Speakers} speaker(s)",
                    item.FileName, metadata.HasTranscript, metadata.HasEmbeddings, metadata.SpeakerCount);
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "recording folder: metadata.json for {FileName} not updated - the transcript is unaffected", item.FileName);
        }
    }

    /// <summary>
    /// Rewrites the text copies in every import folder whose transcript
    /// names this voiceprint. Returns how many folders were refreshed.
    /// </summary>
    public int RefreshFolderTranscriptsForVoiceprint(Guid voiceprintId)
    {
        var refreshed = 0;
        try
        {
            EnsureLoaded();
            foreach (var item in Results)
            {
                // Either a segment link or a confirmed cluster edit counts as naming the
                // voiceprint.
                var attributedHere = item.Segments.Any(s => s.PersistentSpeakerId == voiceprintId)
                    || item.ConfirmedClusters?.ContainsValue(voiceprintId) == true;
                if (!attributedHere || RecordingsLibrary.ImportFolderForItem(item) == null)
                {
                    continue;
                }
                RefreshImportFolder(item);
                refreshed++;
            }
        }
        catch (Exception ex)
        {
            // Items refreshed before an exception stay refreshed, and the count returned reflects
            // them.
            _logger.LogWarning(ex, "import folders for voiceprint {Voiceprint}: {Refreshed} refreshed before a failure - the Library keeps the change", voiceprintId, refreshed);
        }
        return refreshed;
    }

    // Renames one stored voiceprint and carries the new name to the saved
    // transcript speakers that still show its old name.
    public VoiceprintRenameOutcome RenameVoiceprint(Guid voiceprintId, string newName)
    {
        EnsureLoaded();
        var store = SpeakerStore;
        if (store == null)
        {
            _logger.LogInformation("Speaker rename: Speakers page rename of voiceprint {Voiceprint} not applied - no voiceprint store wired", voiceprintId);
            return default;
        }
        var voiceprint = store.Speakers.FirstOrDefault(v => v.Id == voiceprintId);
        var oldName = voiceprint?.DisplayName;
        // Followers are gathered before the store rename, while oldName is still the stored name
        // to match against.
        var recordings = voiceprint == null ? null : SpeakersShowingVoiceprintName(voiceprintId, oldName, null);
        // Local-user status is read before the rename and reapplied after it, so the rename does
        // not lose the mark.
        var local = IsLocalUserVoiceprint(voiceprint);
        // recordings is null only when no voiceprint has this id; the store is renamed only after
        // that check and the name check pass.
        if (recordings == null || !PersistentSpeakerStore.HasRealName(newName) || !store.Rename(voiceprintId, newName))
        {
            _logger.LogInformation(
                "Speaker rename: Speakers page rename of voiceprint {Voiceprint} refused - {Reason}",
                voiceprintId, recordings == null ? "no such voiceprint" : "not a name (empty or \"Speaker N\")");
            return new VoiceprintRenameOutcome(false, 0, 0, recordings?.Recordings ?? 0);
        }
        if (local)
        {
            store.MarkLocalUser(voiceprintId);
        }
        // Folders are not refreshed here; the transcripts are only saved.
        var followed = AdoptVoiceprintName(store, voiceprintId, recordings!.Followers, refreshFolders: false);
        _logger.LogInformation(
            "Speaker rename: Speakers page renamed voiceprint {Voiceprint} (was {Was}) - in {Recordings} recording(s), {Followed} speaker(s) showing the old name took the new one, {Kept} kept a name given in that recording",
            voiceprintId, PersistentSpeakerStore.HasRealName(oldName) ? "named" : "unnamed", recordings.Recordings, followed, recordings.Kept);
        return new VoiceprintRenameOutcome(true, followed, recordings.Kept, recordings.Recordings);
    }

    /// <summary>
    /// Named call-time speakers, across the transcripts, linked to this
    /// voiceprint: those still showing oldName follow the rename, the others
    /// keep the name given in their recording.
    /// </summary>
    private VoiceprintNameCarriers SpeakersShowingVoiceprintName(Guid voiceprintId, string? oldName, Guid? exceptItemId)
    {
        var followers = new List<(CallTranscriptionItem Item, SpeakerProfile Speaker)>();
        var kept = 0;
        var recordings = 0;
        // When the old name is not a real name, no speaker follows and every named linked speaker
        // counts as kept.
        var oldRealName = PersistentSpeakerStore.HasRealName(oldName);
        foreach (var item in Results)
        {
            // exceptItemId leaves one transcript out of both the followers and the recording
            // count.
            if (item.Id == exceptItemId)
            {
                continue;
            }
            var clusters = ClustersLinkedTo(item, voiceprintId);
            if (clusters.Count == 0)
            {
                continue;
            }
            recordings++;
            foreach (var profile in item.Speakers)
            {
                // Unnamed speakers, for example "Speaker N", are neither followers nor kept.
                if (!clusters.Contains(profile.Id)
                    || !PersistentSpeakerStore.HasRealName(profile.Name))
                {
                    continue;
                }
                if (oldRealName && IsSameVoiceprintName(profile.Name, oldName))
                {
                    followers.Add((item, profile));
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
    /// Cluster numbers in item whose voiceprint decision (segment link or
    /// confirmed edit) is voiceprintId.
    /// </summary>
    private static HashSet<int> ClustersLinkedTo(CallTranscriptionItem item, Guid voiceprintId)
    {
        var clusters = item.Segments
            .Where(s => s.PersistentSpeakerId == voiceprintId)
            .Select(s => s.SpeakerId)
            .ToHashSet();
        if (item.ConfirmedClusters is { } confirmed)
        {
            foreach (var (clusterId, id) in confirmed)
            {
                if (id == voiceprintId)
                {
                    clusters.Add(clusterId);
                }
            }
        }
        return clusters;
    }

    /// <summary>
    /// Writes voiceprintId's current name onto every speaker in followers
    /// that does not show it yet, saves once, and refreshes the import
    /// folders when refreshFolders is set. Returns how many were written;
    /// nothing is written when the voiceprint has no real name.
    /// </summary>
    private int AdoptVoiceprintName(
        PersistentSpeakerStore store,
        Guid voiceprintId,
        List<(CallTranscriptionItem Item, SpeakerProfile Speaker)> followers,
        bool refreshFolders)
    {
        if (followers.Count == 0)
        {
            return 0;
        }
        var name = store.Speakers.FirstOrDefault(v => v.Id == voiceprintId)?.DisplayName;
        if (!PersistentSpeakerStore.HasRealName(name))
        {
            return 0;
        }
        // Speakers that already show the name exactly, with case compared, are not rewritten or
        // counted.
        var changed = followers
            .Where(f => !string.Equals(f.Speaker.Name, name, StringComparison.Ordinal))
            .ToList();
        if (changed.Count == 0)
        {
            // Nothing to write means nothing in the transcripts changed, so
            // there is nothing to save or refresh.
            return 0;
        }
        foreach (var (_, speaker) in changed)
        {
            speaker.Name = name!;
        }
        // Results are saved once for all changed speakers, then each affected item's folder is
        // refreshed once.
        SaveResults();
        if (refreshFolders)
        {
            foreach (var item in changed.Select(f => f.Item).Distinct())
            {
                RefreshImportFolder(item);
            }
        }
        OnPropertyChanged(nameof(Results));
        return changed.Count;
    }
}
