/*
 * Transcribes one call recording and saves it as a speaker-labelled history item. The whole
 * recording is decoded first, and the decoded segments are then placed onto the diarizer's speaker
 * clusters. The spoken language comes from the model settings, optionally overridden by a vote
 * over a candidate set. If the timestamped decode covers too little of the detected speech, a
 * single no-timestamps retry is judged and either kept or discarded. Speakers can be matched to
 * stored voiceprints, and an import folder is allocated only late in the job and discarded in the
 * finally block unless the item was committed and a recording folder was written.
 */
using System.Runtime.CompilerServices;
using VelviRo.Core.Audio;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using VelviRo.Core;
using VelviRo.Core.Transcription;

namespace VelviRo.Core.Models;

public sealed partial class CallTranscriptionManager : ObservableObject
{
    /// <summary>
    /// Runs one call recording through the WhisperFirst pipeline: decode the
    /// whole recording first, then map the decoded segments onto the
    /// diarizer's speaker clusters, and commit the result as a history item.
    /// </summary>
    private async Task<CallJobOutcome> RunWhisperFirstJobAsync(
        string filePath,
        IReadOnlyList<string> picked,
        Func<string, CancellationToken, Task<ITranscriptionEngine>> engineFactory,
        Func<string, IProgress<double>, CancellationToken, Task<float[]>> audioExtractor,
        ISpeakerDiarizer diarizer,
        Guid? replaceItemId,
        CancellationToken ct)
    {
        // Reset the observable status and both progress watermarks so that values left over from a
        // previous job do not carry into this one.
        State = CallTranscriptionState.Idle;
        ErrorMessage = null;
        LastNoSpeech = null;
        _highWaterProgress = 0;
        _lastPublishedProgress = 0;
        Progress = 0;
        var phases = OpenPhases();
        CurrentFileName = Path.GetFileName(filePath);
        // The job gets its own cancellation source, and the registration forwards the caller's
        // token into it. The `using` removes that forwarding when the method returns.
        var cts = BeginJobCancellation(ct);
        using var registration = ct.Register(() => cts.Cancel());

        var modelId = EffectiveModelId;
        var startedAt = DateTime.UtcNow;
        var tracker = new PipelineJobTracker(modelId);
        tracker.SetRecordingName(Path.GetFileName(filePath));
        // These are declared outside the try blocks because the finally block needs them to decide
        // what to clean up after a failure, a cancellation or an early return.
        ImportFolderPlan? plan = null;
        string? stagedAudio = null;
        ImportFolderTarget? target = null;
        string? recordingFolder = null;
        bool committed = false;

        CallJobOutcome outcome;
        try
        {
            try
            {
                ReportPhase(CallTranscriptionState.LoadingModel, 0);
                var engine = await engineFactory(modelId, cts.Token);

                ReportPhase(CallTranscriptionState.ExtractingAudio, 0);
                var extractProgress = PhaseProgress<double>(phases,
                    p => ReportPhase(CallTranscriptionState.ExtractingAudio, p));
                var samples = await audioExtractor(filePath, extractProgress, cts.Token);
                // Returning from inside the try still runs the finally block. At this point no
                // folder or staged audio exists yet, so the cleanup has nothing to remove.
                if (samples.Length == 0)
                {
                    SetNoSpeech("No audio found in file");
                    return CallJobOutcome.Failed("No audio found in file", false);
                }

                // The audio is treated as 16,000 samples per second, so 480,000 samples gives 30.0
                // seconds.
                var durationSeconds = samples.Length / 16000d;
                // Recognition audio is staged from the samples before loudness normalization, so
                // the staged copy keeps the extracted levels.
                plan = PlanImportFolder(filePath, replaceItemId);
                if (plan != null && plan.NeedsRecognitionAudio)
                    stagedAudio = StageRecognitionAudio(filePath, samples, durationSeconds);
                samples = LoudnessNormalizer.Normalize(samples);

                ReportPhase(CallTranscriptionState.Transcribing, 0);
                var modelSettings = _modelManager.GetSettings(modelId);
                var options = BuildWhisperFirstOptions(modelSettings);
                var languagePlan = FileTranscriptionManager.PlanLanguage(
                    picked, modelSettings.Language, modelSettings.PreferredLanguages);
                options = options with
                {
                    Language = languagePlan.Language,
                    PreferredLanguages = languagePlan.EngineLimit,
                };

                string voteOutcome = "none";
                string? votedLanguage = null;
                double? voteShare = null;
                // The vote runs only when the plan supplies a candidate set and the engine is a
                // WhisperEngine. Otherwise the language chosen by the plan stands, and
                // `voteOutcome` records why.
                if (languagePlan.VoteSet != null)
                {
                    if (engine is WhisperEngine voteEngine)
                    {
                        try
                        {
                            // The detector's factory hands back the engine that is already loaded,
                            // so voting reuses the model instead of loading a second one.
                            var detector = new LanguageDetector(_ => Task.FromResult(voteEngine));
                            var detected = await detector
                                .DetectLanguageAsync(samples, languagePlan.VoteSet, 3, cts.Token)
                                .ConfigureAwait(false);
                            _logger.LogInformation("Language vote: {Summary} -> {Code}",
                                detector.LastDetectionSummary, detected ?? "auto");
                            voteOutcome = detected ?? "no result";
                            votedLanguage = detected;
                            // The share is kept so the thin-transcript check can use it, but only
                            // when the decoded language turns out to match the vote.
                            voteShare = VoteShareOf(detector.LastDetectionSummary, detected);
                            if (!string.IsNullOrEmpty(detected))
                                options = options with { Language = detected };
                        }
                        catch (OperationCanceledException)
                        {
                            // Cancellation is rethrown so it reaches the outer cancellation
                            // handler. Any other vote failure is only logged, and decoding
                            // continues on the plan's language.
                            throw;
                        }
                        catch (Exception ex)
                        {
                            voteOutcome = "failed";
                            _logger.LogWarning(ex, "Language vote failed; continuing on {Language}", options.Language);
                        }
                    }
                    else
                    {
                        voteOutcome = "n/a (not a Whisper engine)";
                    }
                }
                _logger.LogInformation("Language applied: {Detail}",
                    FileTranscriptionManager.DescribeLanguage(picked, languagePlan, voteOutcome, options));

                var leadIn = LeadingSilenceTrimmer.Measure(samples, 0.25);
                int trimSamples = leadIn.TrimSamples;
                double trimSeconds = leadIn.TrimSeconds;
                // The range slice builds a new array for the engine. `samples` stays whole,
                // because the diarizer and the retry both work from the untrimmed timeline.
                float[]? asrSamples = trimSamples > 0 ? samples[trimSamples..] : samples;
                if (leadIn.BlipCount > 0)
                {
                    _logger.LogInformation(
                        "WhisperFirst: trimmed {Seconds:F1}s of leading digital silence before ASR ({From} -> {To} samples), with {Blips} start-up blip(s) in it ({BlipSeconds:F2}s, {BlipDb:F0} dB under the loudest sample); segment times are restored to the original timeline",
                        trimSeconds, samples.Length, asrSamples.Length, leadIn.BlipCount, leadIn.BlipSeconds,
                        -20d * Math.Log10(leadIn.BlipPeakRatio));
                }
                else if (trimSamples > 0)
                {
                    _logger.LogInformation(
                        "WhisperFirst: trimmed {Seconds:F1}s of leading digital silence before ASR ({From} -> {To} samples); segment times are restored to the original timeline",
                        trimSeconds, samples.Length, asrSamples.Length);
                }

                var transcribeProgress = PhaseProgress<int>(phases,
                    percent => ReportPhase(CallTranscriptionState.Transcribing, percent / 100d));
                _logger.LogInformation("File job decode (speakers on): {Decode}", DescribeDecode(options));
                // Only the WhisperEngine overload takes a progress reporter. Other engines decode
                // without progress updates during this phase.
                TranscriptionResult result = engine is WhisperEngine whisper
                    ? await whisper.TranscribeAsync(asrSamples, options, transcribeProgress, cts.Token)
                    : await engine.TranscribeAsync(asrSamples, options, cts.Token);
                // Segment times are shifted back onto the original timeline so they line up with
                // the diarizer's spans. For example, with 2.5 s trimmed, a segment at 1.0 s
                // becomes 3.5 s, and the duration grows by 2.5 s.
                if (trimSamples > 0)
                {
                    result = result with
                    {
                        Segments = LeadingSilenceTrimmer.RestoringOffset(result.Segments, trimSeconds),
                        Duration = result.Duration + TimeSpan.FromSeconds(trimSeconds),
                    };
                }
                // Dropping the reference to the trimmed copy lets it be collected before
                // diarization allocates its own buffers.
                asrSamples = null;

                ReportPhase(CallTranscriptionState.DetectingVoiceActivity, 0);
                var diarizeProgress = PhaseProgress<(CallTranscriptionState, double)>(phases,
                    update => ReportPhase(update.Item1, update.Item2));
                // Diarization runs on the full, normalized, untrimmed samples, so its span times
                // share the timeline of the restored segments.
                var diarized = await diarizer.DiarizeAsync(samples, ClusteringThreshold, MinSegmentDuration,
                    DiarizationMethodSetting, diarizeProgress, cts.Token);
                ReportPhase(CallTranscriptionState.IdentifyingSpeakers, 1);

                var clusterSegs = diarized
                    .Select(d => new WhisperFirstMapper.DiarizationSegment(d.StartTime, d.EndTime, d.SpeakerId))
                    .ToList();
                // The local function captures `clusterSegs`, so the first decode and any retry are
                // both mapped against the same speaker clusters.
                List<DiarizedSegment> MapToSpeakers(TranscriptionResult decoded) =>
                    WhisperFirstMapper.Map(ToWhisperSegments(decoded), clusterSegs).ToList();

                var segments = MapToSpeakers(result);
                // Coverage is judged on a separate mapping that passes an extra 0.05 argument and
                // uses only its text. The speaker assignment kept in `segments` comes from the
                // default mapping above.
                var coverage = CoverageGuard.Judge(
                    WhisperFirstMapper.Map(ToWhisperSegments(result), clusterSegs, 0.05).Select(s => s.Text),
                    CoverageGuard.IsTimedDecode(engine, result),
                    diarized.Select(d => new CoverageGuard.TimeRange(d.StartTime, d.EndTime)));
                if (coverage.Retry)
                {
                    ReportPhase(CallTranscriptionState.Transcribing, 0);
                    // The retry decodes the same trimmed audio without timestamps. The slice is
                    // rebuilt here because `asrSamples` was already released.
                    var retryOptions = options with { NoTimestamps = true };
                    float[]? retrySamples = trimSamples > 0 ? samples[trimSamples..] : samples;
                    TranscriptionResult? retry = null;
                    try
                    {
                        retry = engine is WhisperEngine retryWhisper
                            ? await retryWhisper.TranscribeAsync(retrySamples, retryOptions, transcribeProgress, cts.Token)
                            : await engine.TranscribeAsync(retrySamples, retryOptions, cts.Token);
                    }
                    catch (OperationCanceledException)
                    {
                        throw;
                    }
                    catch (Exception ex)
                    {
                        // A failed retry leaves `retry` null, so no transcript is kept and the job
                        // later ends as "No speech content transcribed".
                        _logger.LogWarning(ex,
                            "WhisperFirst: the timestamp decode {Coverage}; the no_timestamps retry failed - no transcript",
                            coverage.Describe());
                    }
                    retrySamples = null;

                    bool keptRetry = false;
                    if (retry != null)
                    {
                        if (trimSamples > 0)
                        {
                            retry = retry with
                            {
                                Segments = LeadingSilenceTrimmer.RestoringOffset(retry.Segments, trimSeconds),
                                Duration = retry.Duration + TimeSpan.FromSeconds(trimSeconds),
                            };
                        }
                        // Silence fallbacks are removed both before and after mapping, because
                        // mapping can produce new segment texts that also count as fallbacks. The
                        // log count adds both passes together.
                        int fallbacks = retry.Segments.Count(s => CoverageGuard.IsSilenceFallback(s.Text));
                        retry = retry with
                        {
                            Segments = retry.Segments.Where(s => !CoverageGuard.IsSilenceFallback(s.Text)).ToList(),
                        };
                        var mapped = MapToSpeakers(retry);
                        var retrySegments = mapped.Where(s => !CoverageGuard.IsSilenceFallback(s.Text)).ToList();
                        fallbacks += mapped.Count - retrySegments.Count;
                        var retryVerdict = CoverageGuard.JudgeRetry(retrySegments.Select(s => s.Text), coverage.SpeechSeconds);
                        // The word and per-second figures in this message are literals written
                        // into the message. They are not read from `retryVerdict`.
                        _logger.LogInformation(
                            "WhisperFirst: the timestamp decode {Coverage}; retried with no_timestamps: {Segments} segment(s) ({Fallbacks} silence fallback(s) left out), {Words} - {Outcome}",
                            coverage.Describe(), retrySegments.Count, fallbacks, retryVerdict.Describe(),
                            retryVerdict.Keep
                                ? "kept the retry (segment timing is coarse: one block per 30-s window)"
                                : FormattableString.Invariant(
                                    $"not kept, no transcript (a transcript carries at least {3d:0} words and {0.6:0.0#} per second of speech)"));
                        if (retryVerdict.Keep)
                        {
                            result = retry;
                            segments = retrySegments;
                            keptRetry = true;
                        }
                    }
                    // When the retry is not kept, the first decode is not used either. Emptying
                    // `segments` sends the job to the no-speech exit below.
                    if (!keptRetry)
                        segments = new List<DiarizedSegment>();
                    ReportPhase(CallTranscriptionState.IdentifyingSpeakers, 1);
                }

                // The language is taken from `result`, which may now be the retry; it goes into the
                // recording folder's metadata.
                var primaryLanguage = DetectedLanguage(result);
                int countBefore = segments.Count;
                int charsBefore = segments.Sum(s => s.Text.Length);
                segments = RepetitionSuppressor.Suppress(segments, 5, 2);
                if (segments.Count != countBefore)
                    _logger.LogInformation("RepetitionSuppressor dropped {Count} repeated segment(s)", countBefore - segments.Count);
                if (segments.Count == 0)
                {
                    SetNoSpeech("No speech content transcribed");
                    return CallJobOutcome.Failed("No speech content transcribed", false);
                }

                // Speech time is the sum of the diarized span lengths, e.g. spans of 0–4 s and 6–9
                // s give 7 s. It is compared against the characters that remain after suppression.
                double speechSeconds = diarized.Sum(d => d.EndTime - d.StartTime);
                int charsAfter = segments.Sum(s => s.Text.Length);
                string language = string.IsNullOrEmpty(result.Language) ? "auto" : result.Language;
                var thinWarning = DescribeThinTranscript(speechSeconds, charsAfter, segments.Count,
                    countBefore - segments.Count, charsBefore - charsAfter, language,
                    string.Equals(votedLanguage, language, StringComparison.OrdinalIgnoreCase) ? voteShare : null);
                if (thinWarning != null)
                    _logger.LogWarning("{Warning}", thinWarning);

                // Profiles are created only for clusters that still have segments, sorted by id,
                // and numbered from one. Cluster 0 becomes "Speaker 1".
                var speakerIds = segments.Select(s => s.SpeakerId).Distinct().OrderBy(id => id).ToList();
                var speakers = speakerIds
                    .Select(id => new SpeakerProfile
                    {
                        Id = id,
                        Name = $"Speaker {id + 1}",
                        Color = SpeakerProfile.GetDefaultColor(id),
                    })
                    .ToList();

                Dictionary<int, float[]>? centroids = null;
                if (TrackSpeakersAcrossRecordings)
                {
                    var lastCentroids = diarizer.LastClusterCentroids;
                    if (lastCentroids != null && lastCentroids.Count > 0)
                    {
                        // The centroids are copied into a new dictionary, so the item keeps its
                        // own map rather than the diarizer's `LastClusterCentroids` object.
                        centroids = lastCentroids.ToDictionary(kv => kv.Key, kv => kv.Value);
                        var store = SpeakerStore;
                        if (store == null)
                        {
                            _logger.LogInformation("Voiceprints: skipped - no voiceprint store wired (manager built without settings)");
                        }
                        else
                        {
                            try
                            {
                                var withLines = segments.Select(s => s.SpeakerId).ToHashSet();
                                var secondsByCluster = SecondsByCluster(diarized);
                                var persistentIds = ResolvePersistentSpeakerIds(centroids, null, null,
                                    Path.GetFileName(filePath), store, secondsByCluster, withLines);
                                // These two counts only feed the log line below. Which clusters
                                // are actually matched is decided inside
                                // `ResolvePersistentSpeakerIds`.
                                int noLines = centroids.Keys.Count(k =>
                                    EnrolmentSkipFor(k, secondsByCluster, withLines) == EnrolmentSkip.NoLines);
                                int tooShort = centroids.Keys.Count(k =>
                                    EnrolmentSkipFor(k, secondsByCluster, withLines) == EnrolmentSkip.TooShort);
                                if (noLines + tooShort > 0)
                                {
                                    _logger.LogInformation(
                                        "Voiceprints: skipped {NoLines} group(s) with no transcript lines and {TooShort} under {Floor:F0}s of speech - too thin for a cross-recording identity",
                                        noLines, tooShort, 15d);
                                }

                                foreach (var segment in segments)
                                {
                                    // Segments are updated in place. Clusters without a persistent
                                    // match keep a null-or-default persistent id and still keep
                                    // their lines.
                                    if (persistentIds.TryGetValue(segment.SpeakerId, out var persistentId))
                                        segment.PersistentSpeakerId = persistentId;
                                }

                                foreach (var speaker in speakers)
                                {
                                    if (persistentIds.TryGetValue(speaker.Id, out var pid))
                                    {
                                        var known = store.Speakers.FirstOrDefault(s => s.Id == pid);
                                        // A stored name replaces the numbered default only when
                                        // the store reports it as a real name.
                                        if (known != null && PersistentSpeakerStore.HasRealName(known.DisplayName))
                                            speaker.Name = known.DisplayName;
                                    }
                                }

                                _logger.LogInformation("Voiceprints: matched {Count} clusters to persistent speakers", persistentIds.Count);
                            }
                            catch (Exception ex)
                            {
                                // Any exception from matching is logged and swallowed, so the job
                                // still commits, with numbered speaker names and whatever
                                // persistent ids were already set.
                                _logger.LogWarning(ex, "Persistent speaker matching failed");
                            }
                        }
                    }
                }

                // The import folder is opened only after transcription has succeeded. Earlier
                // failures therefore never allocate a folder that would need discarding.
                target = OpenImportFolder(plan, filePath);
                recordingFolder = await WriteVoiceCacheAsync(filePath, target, diarizer);

                var modelName = _modelManager.AvailableModels.FirstOrDefault(m => m.Id == modelId)?.Name ?? modelId;
                var item = new CallTranscriptionItem
                {
                    FileName = Path.GetFileName(filePath),
                    SourceFilePath = filePath,
                    Timestamp = DateTime.UtcNow,
                    DurationSeconds = durationSeconds,
                    Segments = segments,
                    Speakers = speakers,
                    ModelId = modelId,
                    ModelName = modelName,
                    ClusteringThreshold = ClusteringThreshold,
                    MinSegmentDuration = MinSegmentDuration,
                    ExecutionTimeSeconds = (DateTime.UtcNow - startedAt).TotalSeconds,
                    LanguagesSetting = picked.Count > 0 ? picked.ToList() : null,
                    DiarizationMethod = DiarizationMethodSetting.DisplayName(),
                    ClusterCentroids = centroids,
                    RecordingFolderPath = recordingFolder,
                };
                // `committed` turns true only after the save completes. From then on, a later
                // cancellation reports Done, and a later failure reports Failed with its committed
                // flag set.
                CommitItem(item, replaceItemId);
                await SaveResultsAsync();
                committed = true;

                // Staged audio is adopted into the recording folder only when a folder target, a
                // written recording folder and a staged file all exist.
                if (target != null && recordingFolder != null && stagedAudio != null)
                    AdoptStagedRecognitionAudio(item, target.Folder, stagedAudio, filePath, durationSeconds);
                RefreshImportFolder(item, true, primaryLanguage, plan?.StartedAt);
                RefreshRecordingMetadata(item, filePath, primaryLanguage);

                // The history entry holds the speaker lines joined by single spaces, without
                // speaker labels.
                var fullText = string.Join(" ", segments.Select(s => s.Text));
                _transcriptionHistory.AddItem(fullText, null, null, null, TranscriptionSource.Call);

                ClosePhases();
                Progress = 1;
                State = CallTranscriptionState.Completed;
                tracker.RecordSpeakerCount(speakers.Count);
                tracker.SetOutcome("Completed");
                PipelineMetricsStore.Shared.Record(tracker.Build());
                _logger.LogInformation("WhisperFirst complete: {Segments} segments, {Speakers} speakers, {Duration:F1}s",
                    segments.Count, speakers.Count, (DateTime.UtcNow - startedAt).TotalSeconds);
                outcome = CallJobOutcome.Done;
            }
            catch (OperationCanceledException)
            {
                _logger.LogInformation("WhisperFirst cancelled");
                tracker.SetOutcome("Cancelled");
                PipelineMetricsStore.Shared.Record(tracker.Build());
                ClosePhases();
                State = CallTranscriptionState.Idle;
                // A cancellation that arrives after the commit still counts as Done, because the
                // item is already saved.
                outcome = committed ? CallJobOutcome.Done : CallJobOutcome.WasCancelled;
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "WhisperFirst failed");
                tracker.RecordFailure();
                tracker.SetOutcome("Failed");
                PipelineMetricsStore.Shared.Record(tracker.Build());
                // The exception message is shown to the user through `SetError`. The outcome also
                // records whether the item had already been committed.
                string message = "Transcription failed: " + ex.Message;
                SetError(message, true);
                outcome = CallJobOutcome.Failed(message, committed);
            }
        }
        finally
        {
            // An allocated folder is discarded when the job never committed, or when no recording
            // folder was written. This also covers the early returns and both catch paths.
            if (target != null && target.Allocated && (!committed || recordingFolder == null))
                DiscardImportFolder(target.Folder, filePath);
            DiscardStagedRecognitionAudio(stagedAudio);
        }

        return outcome;
    }
}
