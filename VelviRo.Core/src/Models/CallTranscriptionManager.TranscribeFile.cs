/*
 * Turns one recording into a speaker-attributed call transcript and saves it as a history item.
 * The audio is extracted as 16 kHz samples and its loudness is normalized. The language is
 * planned, and may be settled by a vote. Leading digital silence is trimmed, Whisper decodes the
 * rest, and its segment times are shifted back onto the full timeline. The untrimmed stream is
 * diarized, and the words are mapped into the speaker regions. A decode with thin coverage gets
 * one no_timestamps retry. Repeats are then suppressed and clusters are matched to stored
 * voiceprints. The job resets the observable State, Progress and error fields at the start. It
 * marks itself committed only after the item is committed and saved, and its finally blocks
 * discard the import folder and the staged audio that were not adopted.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;
using Microsoft.Extensions.Logging;
using VelviRo.Core.Audio;
using VelviRo.Core.Transcription;

namespace VelviRo.Core.Models;

/// <summary>
/// Manages call transcription using the Whisper-first assembly: Whisper produces the
/// words with their timings over the 16 kHz model input, diarization produces speaker
/// regions on that same timeline, and the words are mapped into those regions.
/// Optionally, each speaker cluster is matched against the persistent voiceprint store.
/// </summary>
public sealed partial class CallTranscriptionManager : ObservableObject
{
    /// <summary>
    /// Returns Done on success, and also when cancellation arrives after the item was committed.
    /// Returns WasCancelled when cancellation arrives before the commit. Returns Failed on no
    /// audio, no transcript or an exception; the exception path passes the committed flag, while
    /// the two no-speech exits pass false. replaceItemId is handed to both the folder plan and
    /// CommitItem, so a re-run can take the place of an existing item.
    /// </summary>
    public async Task<CallJobOutcome> TranscribeFileAsync(
        string filePath,
        IReadOnlyList<string> picked,
        Func<string, CancellationToken, Task<ITranscriptionEngine>> engineFactory,
        Func<string, IProgress<double>, CancellationToken, Task<float[]>> audioExtractor,
        ISpeakerDiarizer diarizer,
        CancellationToken ct,
        long? replaceItemId)
    {
        // Clears everything a previous job left behind, so that a stale error, no-speech note or
        // progress value never shows during this run.
        State = CallTranscriptionState.Idle;
        ErrorMessage = null;
        LastNoSpeech = null;
        // Both progress trackers are zeroed along with Progress so this job's reports start from
        // 0.
        _highWaterProgress = 0;
        _lastPublishedProgress = 0;
        Progress = 0;

        // The phase set opened here is passed to every PhaseProgress wrapper below. It is closed
        // by ClosePhases on completion and on cancellation.
        var phases = OpenPhases();
        CurrentFileName = Path.GetFileName(filePath);
        // All awaited work below uses cts.Token, not ct directly.
        var cts = BeginJobCancellation(ct);
        // Forwards the caller's cancellation into cts as well; the registration is disposed in the
        // outer finally so the callback does not outlive the job.
        var ctsRegistration = ct.Register(() => cts.Cancel());

        try
        {
            // Read once, so the tracker, the Whisper settings and the saved item all name the same
            // model even if the effective model changes mid-job.
            var modelId = EffectiveModelId;
            var jobStart = DateTime.UtcNow;
            // The tracker's Build is recorded to the shared metrics store on completion, on
            // cancellation and on an exception; the two no-speech returns do not record it.
            var tracker = new PipelineJobTracker(modelId);
            tracker.SetRecordingName(Path.GetFileName(filePath));
            // The import folder claimed for this recording; discarded when the job ends
            // before its item is committed with a recording folder
            ImportFolderPlan? plan = null;
            // Declared outside the inner try so that its finally can discard the staged audio and
            // the import folder, and can tell whether the item was committed.
            StagedRecognitionFile? stagedForAdoption = null;
            ImportFolderPlan? importFolder = null;
            string? committedRecordingFolder = null;
            // Becomes true only after both CommitItem and SaveResultsAsync return, so a failed
            // save still counts as uncommitted.
            var committed = false;

            try
            {
            // --- Model load ---
            ReportPhase(CallTranscriptionState.LoadingModel, 0);
            var engine = await engineFactory(modelId, cts.Token);

            // --- Audio extraction ---
            ReportPhase(CallTranscriptionState.ExtractingAudio, 0);
            var extractionProgress = PhaseProgress<double>(phases, p => ReportPhase(CallTranscriptionState.ExtractingAudio, p));
            // The samples are treated as 16000 per second throughout; the duration and every
            // segment time rest on that rate.
            var resampled = await audioExtractor(filePath, extractionProgress, cts.Token);
            // An empty extraction stops before any folder is planned, so the finally has nothing
            // to discard.
            if (resampled.Length == 0)
            {
                SetNoSpeech("No audio found in file");
                return CallJobOutcome.Failed("No audio found in file", false);
            }

            // For example, 480000 samples give 30.0 seconds.
            var durationSeconds = resampled.Length / 16000d;

            // --- Recognition audio staging ---
            plan = PlanImportFolder(filePath, replaceItemId);
            // Staging happens before loudness normalization, so the staged copy keeps the
            // extracted levels.
            if (plan is { NeedsRecognitionAudio: true })
                stagedForAdoption = StageRecognitionAudio(filePath, resampled, durationSeconds);

            // --- Loudness normalization ---
            resampled = LoudnessNormalizer.Normalize(resampled);

            // --- Transcription, whole file ---
            ReportPhase(CallTranscriptionState.Transcribing, 0);
            // MaxThreads takes OnnxThreadCount when it is positive; a setting of 0 falls back to
            // TranscriptionOptions.BackgroundThreadCount.
            var whisperSettings = _modelManager.GetSettings(modelId);
            var transcriptionOptions = whisperSettings.ToTranscriptionOptions() with
            {
                // Transcribe in the original language, never translate
                Translate = false,
                SuppressNonSpeechTokens = true,
                PermissiveDecoding = true,
                MaxThreads = whisperSettings.OnnxThreadCount > 0 ? whisperSettings.OnnxThreadCount : TranscriptionOptions.BackgroundThreadCount,
            };
            // The language is planned once for the whole stream; when the setting leaves
            // a choice, a vote over the audio picks the language for the whole transcription
            var choice = FileTranscriptionManager.PlanLanguage(picked, whisperSettings.Language, whisperSettings.PreferredLanguages);
            // Applies the planned language and the preferred-language limit; a successful vote
            // below may replace Language again.
            transcriptionOptions = transcriptionOptions with
            {
                Language = choice.Language,
                PreferredLanguages = choice.EngineLimit,
            };
            // These defaults stand when no vote runs. votedLanguageShare stays null unless a vote
            // yields a summary share.
            var votedDescription = "none";
            string? votedLanguageCode = null;
            double? votedLanguageShare = null;
            // A vote needs both a vote set and a WhisperEngine; a vote set with another engine is
            // only noted in the log.
            if (choice.VoteSet != null && engine is WhisperEngine voteEngine)
            {
                try
                {
                    // The detector's factory ignores its argument and returns the engine already
                    // loaded, so the vote does not load a second model.
                    var languageDetector = new LanguageDetector(_ => Task.FromResult(voteEngine));
                    // The vote runs on the normalized, untrimmed audio before any silence
                    // trimming.
                    var winner = await languageDetector.DetectLanguageAsync(
                        resampled,
                        choice.VoteSet,
                        3,
                        cts.Token).ConfigureAwait(false);
                    _logger.LogInformation("Language vote: {Summary} -> {Code}", languageDetector.LastDetectionSummary, winner ?? "auto");
                    votedDescription = winner ?? "no result";
                    votedLanguageCode = winner;
                    // The share is used later only when the transcript's language matches the
                    // vote.
                    votedLanguageShare = VoteShareOf(languageDetector.LastDetectionSummary, winner);
                    // A null or empty winner leaves the planned language in place.
                    if (!string.IsNullOrEmpty(winner))
                    {
                        transcriptionOptions = transcriptionOptions with { Language = winner };
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation is rethrown so the outer handler ends the job as cancelled, not
                    // as a failed vote.
                    throw;
                }
                catch (Exception e)
                {
                    // A failed vote must not fail the job
                    votedDescription = "failed";
                    _logger.LogWarning(e, "Language vote failed; continuing on {Language}", transcriptionOptions.Language);
                }
            }
            else if (choice.VoteSet != null)
            {
                votedDescription = "n/a (not a Whisper engine)";
            }
            _logger.LogInformation("Language applied: {Detail}", FileTranscriptionManager.DescribeLanguage(picked, choice, votedDescription, transcriptionOptions));
            // Leading digital silence is trimmed off before ASR, and the offset goes back
            // onto every Whisper segment below before diarization sees them
            var leadIn = LeadingSilenceTrimmer.Measure(resampled, 0.25);
            // leadTrim counts samples and leadTrimSeconds counts seconds; both are zero when
            // nothing is trimmed.
            var leadTrim = leadIn.TrimSamples;
            var leadTrimSeconds = leadIn.TrimSeconds;
            // An array range creates a new array, which is why asrAudio is released after the
            // decode.
            var asrAudio = leadTrim > 0
                ? resampled[(leadTrim..)]
                : resampled;
            // The dB figure is -20 times log10 of the blip peak ratio; a ratio of 0.01 logs as 40
            // dB under the loudest sample.
            if (leadIn.BlipCount > 0)
            {
                _logger.LogInformation(
                    "WhisperFirst: trimmed {Seconds:F1}s of leading digital silence before ASR ({From} -> {To} samples), with {Blips} start-up blip(s) in it ({BlipSeconds:F2}s, {BlipDb:F0} dB under the loudest sample); segment times are restored to the original timeline",
                    leadTrimSeconds, resampled.Length, asrAudio.Length,
                    leadIn.BlipCount, leadIn.BlipSeconds, -20.0 * Math.Log10(leadIn.BlipPeakRatio));
            }
            else if (leadTrim > 0)
            {
                _logger.LogInformation(
                    "WhisperFirst: trimmed {Seconds:F1}s of leading digital silence before ASR ({From} -> {To} samples); segment times are restored to the original timeline",
                    leadTrimSeconds, resampled.Length, asrAudio.Length);
            }
            var decodeProgress = PhaseProgress<int>(phases, p => ReportPhase(CallTranscriptionState.Transcribing, p));
            TranscriptionResult wfResult;
            // Only the WhisperEngine overload takes decode progress; other engines decode without
            // progress reports.
            if (engine is WhisperEngine whisperEngine)
            {
                wfResult = await whisperEngine.TranscribeAsync(asrAudio, transcriptionOptions, decodeProgress, cts.Token);
            }
            else
            {
                wfResult = await engine.TranscribeAsync(asrAudio, transcriptionOptions, cts.Token);
            }
            // Diarization runs on the untrimmed stream, so the Whisper times must be shifted back
            // first. With a 2.0 s trim, a segment at 0.5 s moves to 2.5 s and Duration grows by 2
            // s.
            if (leadTrim > 0)
            {
                wfResult = wfResult with
                {
                    Segments = LeadingSilenceTrimmer.RestoringOffset(wfResult.Segments, leadTrimSeconds),
                    Duration = wfResult.Duration + TimeSpan.FromSeconds(leadTrimSeconds),
                };
            }
            // Drops the trimmed copy so only one full-length buffer stays referenced while
            // diarization runs.
            asrAudio = null!; // release the decode copy while diarization runs

            // --- Diarization: speaker regions on the same stream coordinates ---
            ReportPhase(CallTranscriptionState.DetectingVoiceActivity, 0);
            // The diarizer reports its own sub-phase state together with each progress value.
            var diarizationProgress = PhaseProgress<(CallTranscriptionState, double)>(phases, p => ReportPhase(p.Item1, p.Item2));
            // Diarizes the full untrimmed stream, whose timeline the restored Whisper segments now
            // share.
            var diarizedSegments = await diarizer.DiarizeAsync(
                resampled,
                ClusteringThreshold,
                MinSegmentDuration,
                DiarizationMethodSetting,
                diarizationProgress,
                cts.Token);
            ReportPhase(CallTranscriptionState.IdentifyingSpeakers, 1.0); // mapping + save

            // --- Word-to-region mapping over the entire stream ---
            var regionSegments = diarizedSegments
                .Select(d => new WhisperFirstMapper.DiarizationSegment(d.StartTime, d.EndTime, d.SpeakerId))
                .ToList();
            // A local function, so the primary decode and the retry map into the same regions with
            // the same arguments.
            List<DiarizedSegment> MapToDiarizedSegments(TranscriptionResult decoded) =>
                WhisperFirstMapper.Map(WordTimingsOf(decoded), regionSegments, 0.05);
            var resultSegments = MapToDiarizedSegments(wfResult);
            // Coverage guard: a decode that covers too little of the speech gets one
            // no_timestamps retry, which is kept only when its words look like speech
            var coverage = CoverageGuard.Judge(
                WhisperFirstMapper.Map(WordTimingsOf(wfResult), regionSegments, 0.05).Select(s => s.Text),
                CoverageGuard.IsTimedDecode(engine, wfResult),
                diarizedSegments.Select(d => new CoverageGuard.TimeRange(d.StartTime, d.EndTime)));
            // A retry happens at most once; a retry that is not kept leaves no transcript rather
            // than the thin first decode.
            if (coverage.Retry)
            {
                ReportPhase(CallTranscriptionState.Transcribing, 0);
                // The retry keeps every other option, the voted language included, and only turns
                // timestamps off.
                var retryOptions = transcriptionOptions with { NoTimestamps = true };
                // The retry runs over the trimmed stream too, and its result gets the offset back
                var retryAudio = leadTrim > 0
                    ? resampled[(leadTrim..)]
                    : resampled;
                // Stays null when the retry throws anything other than cancellation, which leads
                // to an empty transcript below.
                TranscriptionResult? retryResult = null;
                try
                {
                    retryResult = engine is WhisperEngine retryEngine
                        ? await retryEngine.TranscribeAsync(retryAudio, retryOptions, decodeProgress, cts.Token)
                        : await engine.TranscribeAsync(retryAudio, retryOptions, cts.Token);
                }
                catch (OperationCanceledException)
                {
                    throw;
                }
                catch (Exception e)
                {
                    _logger.LogWarning(e, "WhisperFirst: the timestamp decode {Coverage}; the no_timestamps retry failed - no transcript", coverage.Describe());
                }
                // Releases the retry's trimmed copy, just as asrAudio was released.
                retryAudio = null!;
                var keptRetry = false;
                if (retryResult != null)
                {
                    // The retry also decoded the trimmed stream, so its segments get the same
                    // offset back.
                    if (leadTrim > 0)
                    {
                        retryResult = retryResult with
                        {
                            Segments = LeadingSilenceTrimmer.RestoringOffset(retryResult.Segments, leadTrimSeconds),
                            Duration = retryResult.Duration + TimeSpan.FromSeconds(leadTrimSeconds),
                        };
                    }
                    // Silence fallbacks are counted and dropped both before and after mapping. Two
                    // dropped before and one after give a fallbackCount of 3.
                    var fallbackCount = retryResult.Segments.Count(s => CoverageGuard.IsSilenceFallback(s.Text));
                    retryResult = retryResult with
                    {
                        Segments = retryResult.Segments.Where(s => !CoverageGuard.IsSilenceFallback(s.Text)).ToList(),
                    };
                    var mappedRetry = MapToDiarizedSegments(retryResult);
                    var retrySegments = mappedRetry.Where(s => !CoverageGuard.IsSilenceFallback(s.Text)).ToList();
                    fallbackCount += mappedRetry.Count - retrySegments.Count; // silence fallbacks in the mapped regions
                    var verdict = CoverageGuard.JudgeRetry(retrySegments.Select(s => s.Text), coverage.SpeechSeconds);
                    _logger.LogInformation(
                        "WhisperFirst: the timestamp decode {Coverage}; retried with no_timestamps: {Segments} segment(s) ({Fallbacks} silence fallback(s) left out), {Words} - {Outcome}",
                        coverage.Describe(), retrySegments.Count, fallbackCount, verdict.Describe(),
                        verdict.Keep
                            ? "kept the retry (segment timing is coarse: one block per 30-s window)"
                            : "not kept, no transcript (a transcript carries at least 3 words and 0.6 per second of speech)");
                    // Keeping the retry replaces wfResult too, so the hallucination diagnosis and
                    // the transcript language come from the retry.
                    if (verdict.Keep)
                    {
                        wfResult = retryResult;
                        resultSegments = retrySegments;
                        keptRetry = true;
                    }
                }
                // An empty list here makes the job end below with "No speech content transcribed".
                if (!keptRetry)
                {
                    resultSegments = new();
                }
                ReportPhase(CallTranscriptionState.IdentifyingSpeakers, 1.0); // mapping + save
            }

            // --- Repetition suppression: second line of defence against Whisper invention loops ---
            var hallucinationReport = DiagnoseHallucination(wfResult);
            // The count and the text length before suppression let the thin-transcript check see
            // how much suppression removed.
            var segmentsBeforeSuppression = resultSegments.Count;
            var transcriptCharacters = resultSegments.Sum(s => s.Text.Length);
            resultSegments = RepetitionSuppressor.Suppress(resultSegments, 5, 2);
            if (resultSegments.Count != segmentsBeforeSuppression)
            {
                _logger.LogInformation("RepetitionSuppressor dropped {Count} repeated segment(s)", segmentsBeforeSuppression - resultSegments.Count);
            }
            // Reached when the retry was not kept or when suppression removed everything; no
            // folder is open yet, and the finally still discards the staged audio.
            if (resultSegments.Count == 0)
            {
                SetNoSpeech("No speech content transcribed");
                return CallJobOutcome.Failed("No speech content transcribed", false);
            }

            // --- Result ---
            // A transcript can still be too thin to trust
            var regionSeconds = diarizedSegments.Sum(d => d.EndTime - d.StartTime);
            // Despite its name, this sums text lengths in characters; transcriptCharacters minus
            // this value is the number of characters suppression removed.
            var keptWords = resultSegments.Sum(s => s.Text.Length);
            var transcriptLanguage = string.IsNullOrEmpty(wfResult.Language) ? "auto" : wfResult.Language!;
            // The vote share is passed only when the vote matched the transcript language,
            // compared case-insensitively, so "de" matches "DE". A thin transcript only logs a
            // warning and is still saved.
            if (DescribeThinTranscript(regionSeconds, keptWords, resultSegments.Count, segmentsBeforeSuppression - resultSegments.Count,
                transcriptCharacters - keptWords, transcriptLanguage,
                string.Equals(votedLanguageCode, transcriptLanguage, StringComparison.OrdinalIgnoreCase) ? votedLanguageShare : null) is { } warning)
            {
                _logger.LogWarning("{Warning}", warning);
            }

            // Profiles are built only for clusters that kept transcript lines, in ascending id
            // order. Cluster 0 is named "Speaker 1".
            var distinctCluster = resultSegments.Select(s => s.SpeakerId).Distinct().OrderBy(id => id).ToList();
            var identitiesBySpeaker = distinctCluster.Select(id => new SpeakerProfile
            {
                Id = id,
                Name = $"Speaker {id + 1}",
                Color = SpeakerProfile.GetDefaultColor(id),
            }).ToList();

            // Persistent voiceprint matching: the per-cluster embeddings are resolved
            // against the known voices of the speaker store
            Dictionary<int, float[]>? clusterCentroids = null;
            // The centroids copied here are stored on the item even when no voiceprint store is
            // wired.
            if (TrackSpeakersAcrossRecordings)
            {
                var independentCentroids = diarizer.LastClusterCentroids;
                if (independentCentroids is { Count: > 0 })
                {
                    clusterCentroids = independentCentroids.ToDictionary(kv => kv.Key, kv => kv.Value);
                    var store = SpeakerStore;
                    if (store == null)
                    {
                        _logger.LogInformation("Voiceprints: skipped - no voiceprint store wired (manager built without settings)");
                    }
                    else
                    {
                        try
                        {
                            // Only clusters that carry transcript lines count for enrolment
                            var withLines = resultSegments.Select(s => s.SpeakerId).ToHashSet();
                            // Speech seconds per cluster and the set of clusters with lines decide
                            // which clusters may be enrolled.
                            var secondsByCluster = SecondsByCluster(diarizedSegments);
                            var resolution = ResolvePersistentSpeakerIds(
                                clusterCentroids, null, null,
                                Path.GetFileName(filePath), store, secondsByCluster, withLines);
                            // These counts only feed the log line; the resolution call above has
                            // already applied its own skip rules.
                            var noLines = clusterCentroids.Keys.Count(k => EnrolmentSkipFor(k, secondsByCluster, withLines) == EnrolmentSkip.NoLines);
                            var tooShort = clusterCentroids.Keys.Count(k => EnrolmentSkipFor(k, secondsByCluster, withLines) == EnrolmentSkip.TooShort);
                            if (noLines + tooShort > 0)
                            {
                                _logger.LogInformation("Voiceprints: skipped {NoLines} group(s) with no transcript lines and {TooShort} under {Floor:F0}s of speech - too thin for a cross-recording identity",
                                    noLines, tooShort, 15.0);
                            }

                            // Segments whose cluster was not resolved keep their existing
                            // PersistentSpeakerId.
                            foreach (var segment in resultSegments)
                            {
                                if (resolution.TryGetValue(segment.SpeakerId, out var pid))
                                {
                                    segment.PersistentSpeakerId = pid;
                                }
                            }
                            // A cluster takes its stored display name only when the record has a
                            // real name; otherwise the "Speaker N" default stays.
                            foreach (var identity in identitiesBySpeaker)
                            {
                                if (resolution.TryGetValue(identity.Id, out var pid)
                                    && store.Speakers.FirstOrDefault(s => s.Id == pid) is { } rec
                                    && PersistentSpeakerStore.HasRealName(rec.DisplayName))
                                {
                                    identity.Name = rec.DisplayName;
                                }
                            }
                            _logger.LogInformation("Voiceprints: matched {Count} clusters to persistent speakers", resolution.Count);
                        }
                        catch (Exception e)
                        {
                            // A matching failure is logged and the job goes on with the default
                            // names.
                            _logger.LogWarning(e, "Persistent speaker matching failed");
                        }
                    }
                }
            }

            // --- Recording folder ---
            importFolder = OpenImportFolder(plan, filePath);
            // When this returns null the item is still committed, but the finally then discards
            // the allocated import folder.
            committedRecordingFolder = await WriteVoiceCacheAsync(filePath, importFolder, diarizer);

            string modelName = _modelManager.AvailableModels
                .FirstOrDefault(m => m.Name == modelId)?.Name ?? modelId;
            // LanguagesSetting is null when no language was picked, rather than an empty list.
            var item = new CallTranscriptionItem
            {
                FileName = Path.GetFileName(filePath),
                SourceFilePath = filePath,
                Timestamp = DateTime.UtcNow,
                DurationSeconds = durationSeconds,
                Segments = resultSegments,
                Speakers = identitiesBySpeaker,
                ModelId = modelId,
                ModelName = modelName,
                ClusteringThreshold = ClusteringThreshold,
                MinSegmentDuration = MinSegmentDuration,
                ExecutionTimeSeconds = (DateTime.UtcNow - jobStart).TotalSeconds,
                LanguagesSetting = picked.Count > 0 ? picked.ToList() : null,
                DiarizationMethod = DiarizationMethodSetting.DisplayName(),
                ClusterCentroids = clusterCentroids,
                RecordingFolderPath = committedRecordingFolder,
            };
            // The item is committed and saved before committed is set; an exception in either step
            // leaves the job uncommitted.
            CommitItem(item, replaceItemId);
            await SaveResultsAsync();
            committed = true;
            // Adoption needs a folder, a committed recording folder and a staged file.
            if (importFolder != null && committedRecordingFolder != null && stagedForAdoption != null)
            {
                AdoptStagedRecognitionAudio(item, importFolder.Folder, stagedForAdoption, filePath, durationSeconds);
            }

            RefreshImportFolder(item, true, hallucinationReport, plan?.StartedAt);
            RefreshRecordingMetadata(item, filePath, hallucinationReport);
            // History entry for the call transcript
            var transcriptText = string.Join(" ", resultSegments.Select(s => s.Text));
            // The history entry joins every segment's text with single spaces.
            _transcriptionHistory.AddItem(transcriptText, null, null, null, TranscriptionSource.Call);

            // Completion closes the phases and forces Progress to 1.0 before the state flips to
            // Completed.
            ClosePhases();
            Progress = 1.0;
            State = CallTranscriptionState.Completed;
            tracker.RecordSpeakerCount(identitiesBySpeaker.Count);
            tracker.SetOutcome("Completed");
            PipelineMetricsStore.Shared.Record(tracker.Build());
            _logger.LogInformation("WhisperFirst complete: {Segments} segments, {Speakers} speakers, {Duration:F1}s",
                resultSegments.Count, identitiesBySpeaker.Count, (DateTime.UtcNow - jobStart).TotalSeconds);
            return CallJobOutcome.Done;
            }
            catch (OperationCanceledException)
            {
                // Cancellation resets State to Idle and clears no error text.
                _logger.LogInformation("WhisperFirst cancelled");
                tracker.SetOutcome("Cancelled");
                PipelineMetricsStore.Shared.Record(tracker.Build());
                ClosePhases();
                State = CallTranscriptionState.Idle;
                // A cancellation that arrives after the commit still reports Done, because the
                // item is already saved.
                return committed ? CallJobOutcome.Done : CallJobOutcome.WasCancelled;
            }
            catch (Exception e)
            {
                // Any other exception sets the error message and reports whether the item had
                // already been committed.
                _logger.LogError(e, "WhisperFirst failed");
                tracker.RecordFailure();
                tracker.SetOutcome("Failed");
                PipelineMetricsStore.Shared.Record(tracker.Build());
                var message = $"Transcription failed: {e.Message}";
                SetError(message, true);
                return CallJobOutcome.Failed(message, committed);
            }
            finally
            {
                // The import folder is discarded when it was allocated and the job either never
                // committed or committed without a recording folder.
                if (importFolder is { Allocated: true } && (!committed || committedRecordingFolder == null))
                {
                    DiscardImportFolder(importFolder.Folder, filePath);
                }
                // Runs on every exit from the inner block, including after adoption and with a
                // null staged file.
                DiscardStagedRecognitionAudio(stagedForAdoption);
            }
        }
        finally
        {
            // Detaches the forwarding callback from the caller's token after any exit, so the
            // callback does not outlive the job.
            ctsRegistration.Dispose();
        }
    }
}
