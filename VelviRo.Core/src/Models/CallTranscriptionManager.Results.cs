using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using VelviRo.Core.Transcription;
using VelviRo.Core.Utilities;

namespace VelviRo.Core.Models;

/// <summary>
/// Owns call transcription whole-file jobs: the persisted results list and the job state.
/// </summary>
public sealed partial class CallTranscriptionManager : ObservableObject
{
    private static readonly JsonSerializerOptions s_resultsWriteOptions = new() { WriteIndented = true };

    private static readonly JsonSerializerOptions s_folderTranscriptJsonOptions = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>How long the process-exit flush waits for pending saves.</summary>
    internal static readonly TimeSpan ResultsProcessExitFlushBound = TimeSpan.FromSeconds(1);

    /// <summary>
    /// Records the failure the Library will show (<see cref="State"/> = <see
    /// cref="CallTranscriptionState.Error"/>, <see cref="ErrorMessage"/> = <paramref
    /// name="message"/>) and closes every in-flight phase mark.
    /// </summary>
    /// <remarks>
    /// <paramref name="alreadyLogged"/> is for paths that have already logged the failure themselves.
    /// </remarks>
    private void SetError(string message, bool alreadyLogged = false)
    {
        // Phases are closed before the state changes, so observers of the Error state already see
        // the phases finished.
        ClosePhases();
        if (!alreadyLogged)
            _logger.LogWarning("Call transcription of {FileName} failed: {Reason}",
                string.IsNullOrEmpty(CurrentFileName) ? "(unnamed)" : CurrentFileName, message);
        State = CallTranscriptionState.Error;
        ErrorMessage = message;
    }

    /// <summary>
    /// The result of a run that FINISHED but found no speech - a FAILURE state, logged
    /// WARNING, and NOT saved as a Library entry.
    /// </summary>
    /// <param name="message">The reason, shown to the operator unchanged.</param>
    private void SetNoSpeech(string message)
    {
        var file = string.IsNullOrEmpty(CurrentFileName) ? "(unnamed)" : CurrentFileName;
        _logger.LogWarning(
            "No speech found in {FileName} - {Reason}; the job ends without a transcript",
            file, message);

        LastNoSpeech = new NoSpeechOutcome(file, DateTime.UtcNow);
        // The warning was already logged above, so logging again in SetError is skipped.
        SetError(message, alreadyLogged: true);
    }

    /// <summary>
    /// Loads <see cref="Results"/> from disk; any exception turns saves off for this session.
    /// </summary>
    private void LoadResults()
    {
        try
        {
            LoadResultsCore();
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "call_transcriptions.json: load threw - saves are OFF this session to protect the file");
            // Any unexpected load failure leaves the on-disk state unknown, so saves stay off for
            // the rest of the session.
            _saveGuard.Disable("load threw " + ex.GetType().Name + ": " + ex.Message);
        }
    }

    private void LoadResultsCore()
    {
        var outcome = JsonPersistence.LoadListGuarded<CallTranscriptionItem>(_resultsFilePath, null, false);
        switch (outcome.Status)
        {
            case LoadStatus.Missing:
                return;
            case LoadStatus.Loaded:
            case LoadStatus.Partial:
                if (outcome.Status == LoadStatus.Partial)
                    _logger.LogWarning(
                        "call_transcriptions.json: loaded {Kept} recordings, DROPPED {Dropped} unreadable - original copied to {Backup}",
                        outcome.Value.Count, outcome.DroppedCount, outcome.QuarantinePath ?? "(copy failed)");
                // The list is replaced under the write lock, so a snapshot taken at the same time
                // sees either the old list or the new one, never a mix.
                lock (_resultsWriteLock) Results = outcome.Value;
                // Saves are enabled only after a successful or partial load. A missing file leaves
                // the guard unchanged.
                _saveGuard.Enable();
                return;
            default:
                // When the loader reports that saving is unsafe, saving stays disabled, so the
                // damaged file is never overwritten.
                if (outcome.SavesUnsafe)
                {
                    _saveGuard.Disable(outcome.Reason ?? outcome.Status.ToString());
                    _logger.LogWarning(
                        "call_transcriptions.json {Status} ({Reason}) at {Path} - saves are DISABLED this session so the file is not overwritten; copy kept at {Quarantine}",
                        outcome.Status, outcome.Reason, _resultsFilePath, outcome.QuarantinePath ?? "(none)");
                    return;
                }
                // Reaching this point means the damaged file was already moved aside, so writing a
                // fresh list cannot destroy it.
                _logger.LogWarning(
                    "call_transcriptions.json {Status} ({Reason}) - the damaged file was moved to {Quarantine}; the Library starts empty and new transcripts will save normally. Recover by repairing that file and renaming it back to {Path}",
                    outcome.Status, outcome.Reason, outcome.QuarantinePath, _resultsFilePath);
                return;
        }
    }

    /// <summary>Waits for the load, saves, and completes once the snapshot is on disk (or the writer gave up).</summary>
    private async Task SaveResultsAsync()
    {
        // Saving before the load finishes would write an empty or partial list over the file on
        // disk.
        await _loaded.ConfigureAwait(false);
        var generation = HandResultsSnapshot();
        // Generation 0 means the save was refused or failed to serialize, so there is nothing to
        // wait for.
        if (generation > 0)
            await WhenResultsWritten(generation).ConfigureAwait(false);
    }

    private void SaveResults()
    {
        var generation = HandResultsSnapshot();
        // Without the background writer, wait until this snapshot is on disk.
        if (generation > 0 && !_resultsWriteInBackground)
            WaitForResults(generation, Timeout.InfiniteTimeSpan, false);
    }

    /// <summary>Whether saves are written on a background thread.</summary>
    internal bool ResultsWriteInBackground
    {
        get => _resultsWriteInBackground;
        init => _resultsWriteInBackground = value;
    }

    /// <summary>
    /// Test observation hook, raised with the numbered payload before the snapshot is offered to the writer.
    /// </summary>
    internal Action<long, string>? ResultsSnapshotNumberedForTesting { get; set; }

    /// <summary>
    /// Serializes <see cref="Results"/> (snapshot under the write lock) and hands the snapshot to the writer.
    /// </summary>
    /// <returns>The generation assigned at snapshot time, or 0 when the save did not run.</returns>
    private long HandResultsSnapshot()
    {
        // The veto below depends on the load outcome, so the load must finish before any save
        // decision.
        EnsureLoaded();

        // VETO - nothing may be WRITTEN while the load state could still be wrong
        if (!_saveGuard.Allow(reason => _logger.LogWarning(
            "call_transcriptions.json: save REFUSED - {Reason}. Nothing will be written this session; fix or move the file and relaunch.",
            reason))) return 0;
        long generation;
        bool offer;
        List<CallTranscriptionItem> snapshot; string json;
        // The snapshot gate stays held from reading the list through offering the snapshot, so
        // generation numbers follow the order in which content was captured.
        lock (_resultsSnapshotGate)
        {
            // Only the list reference is taken under the write lock. Serialization then works on
            // that reference, so this relies on the list being replaced rather than changed in
            // place.
            lock (_resultsWriteLock) snapshot = Results;
            // Serializing and numbering under the same gate keeps an older snapshot from
            // being numbered after a newer one.
            try { json = JsonSerializer.Serialize(snapshot, s_resultsWriteOptions); }
            catch (Exception ex)
            {
                _logger.LogWarning(ex,
                    "Failed to save call transcription results - the Library could not be serialized; call_transcriptions.json keeps the last save that worked");
                // A serialization failure returns before a generation is used, so counters and the
                // file stay untouched.
                return 0;
            }
            generation = ++_resultsSerializedGeneration;
            ResultsSnapshotNumberedForTesting?.Invoke(generation, json);
            offer = OfferResults(new ResultsSnapshot(generation, json));
        }
        // The writer is started outside the snapshot gate. Without the background setting it runs
        // inline, and holding the gate would block other savers for the whole write.
        if (offer) StartResultsWriter();
        return generation;
    }

    /// <summary>
    /// Replaces the pending snapshot with a newer one.
    /// </summary>
    /// <param name="snapshot">The serialized bytes the writer may publish.</param>
    /// <returns>True when a writer must be started.</returns>
    private bool OfferResults(ResultsSnapshot snapshot)
    {
        lock (_resultsWriterGate)
        {
            // Snapshots are numbered under the snapshot gate, but they can still arrive here out
            // of order. A snapshot at or below the newest one already handed is stale and is
            // dropped, so it cannot replace newer data.
            if (snapshot.Generation <= _handedResultsGeneration) return false;
            _pendingResults = snapshot;
            // A newer pending snapshot holds every change in a failed one, so the failed copy is
            // no longer needed for a retry.
            _unwrittenResults = null;
            _handedResultsGeneration = snapshot.Generation;
            // A running loop will pick up the new pending snapshot on its next pass, so only one
            // writer runs at a time.
            if (_resultsWriterActive) return false;
            _resultsWriterActive = true;
            return true;
        }
    }

    private void StartResultsWriter()
    {
        if (!_resultsWriteInBackground) { ResultsWriteLoop(); return; }
        // A background thread does not keep the process alive at exit. The process-exit flush is
        // what gives pending writes a bounded chance to finish.
        try { new Thread(ResultsWriteLoop) { IsBackground = true, Name = "Lesskeys Library writer" }.Start(); }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "call_transcriptions.json: the background writer did not start - this save is written on the calling thread");
            // Keep the snapshot deliverable rather than stranding _resultsWriterActive.
            ResultsWriteLoop();
        }
    }

    /// <summary>Publishes the next accepted snapshot; the counter ensures the newest save wins.</summary>
    private void ResultsWriteLoop()
    {
        bool activeReleased = false;
        try
        {
            while (true)
            {
                ResultsSnapshot snapshot;
                lock (_resultsWriterGate)
                {
                    var pending = _pendingResults;
                    // A pending snapshot at or below the written generation is already covered on
                    // disk. The writer stops here without writing it again.
                    if (pending == null || pending.Generation <= _writtenResultsGeneration)
                    {
                        _pendingResults = null;
                        _resultsWriterActive = false;
                        // This flag keeps the finally block from releasing the writer a second
                        // time after this normal exit.
                        activeReleased = true;
                        FinishResultsWaiters();
                        Monitor.PulseAll(_resultsWriterGate);
                        return;
                    }
                    snapshot = pending;
                    _pendingResults = null;
                }
                // The write runs outside the gate, so savers and waiters are not blocked during
                // disk I/O.
                bool wrote = TryWriteResults(snapshot);

                lock (_resultsWriterGate)
                {
                    if (wrote)
                    {
                        // The written generation only moves forward. This guard keeps it
                        // monotonic.
                        if (snapshot.Generation > _writtenResultsGeneration)
                            _writtenResultsGeneration = snapshot.Generation;
                        if (_unwrittenResults != null
                            && _unwrittenResults.Generation <= _writtenResultsGeneration)
                            _unwrittenResults = null;
                    }
                    else if (_pendingResults == null && snapshot.Generation == _handedResultsGeneration)
                    {
                        // Keep the latest failed snapshot so a flush can retry it.
                        _unwrittenResults = snapshot;
                    }
                    FinishResultsWaiters();
                    Monitor.PulseAll(_resultsWriterGate);
                }
            }
        }
        finally
        {
            // If the loop exited through an exception, the active flag is still set. Clearing it
            // here means waiters get an answer of false instead of hanging.
            if (!activeReleased)
            {
                lock (_resultsWriterGate)
                {
                    _resultsWriterActive = false;
                    FinishResultsWaiters();
                    Monitor.PulseAll(_resultsWriterGate);
                }
            }
        }
    }

    /// <summary>
    /// Writes one snapshot; a failure keeps the last successful file.
    /// </summary>
    private bool TryWriteResults(ResultsSnapshot snapshot)
    {
        try { JsonPersistence.SaveText(_resultsFilePath, snapshot.Json); return true; }
        catch (Exception ex)
        {
            _logger.LogWarning(ex,
                "Failed to save call transcription results - call_transcriptions.json keeps the last save that worked; the next save writes this change too");
            return false;
        }
    }

    /// <summary>
    /// Completes any wait whose generation has been written, and completes the rest as not-written
    /// once the writer has stopped. Caller must hold <c>_resultsWriterGate</c>.
    /// </summary>
    private void FinishResultsWaiters()
    {
        // The list is walked backward so that RemoveAt does not shift entries that have not been
        // visited yet.
        for (var index = _resultsWaiters.Count - 1; index >= 0; index--)
        {
            var (awaitedGeneration, waiter) = _resultsWaiters[index];
            if (awaitedGeneration <= _writtenResultsGeneration)
                waiter.TrySetResult(true);
            else if (!_resultsWriterActive)
                waiter.TrySetResult(false);
            else
                continue;   // still in flight: keep waiting
            _resultsWaiters.RemoveAt(index);
        }
    }

    /// <summary>A task that completes when THIS generation is on disk (or the writer has given up on it).</summary>
    private Task<bool> WhenResultsWritten(long generation)
    {
        lock (_resultsWriterGate)
        {
            if (_writtenResultsGeneration >= generation) return Task.FromResult(true);
            // If the writer has stopped, nothing would complete a new waiter, so false is returned
            // at once.
            if (!_resultsWriterActive) return Task.FromResult(false);   // the writer stopped before this generation was written
            // Continuations run asynchronously, so completing a waiter while holding the gate does
            // not run caller code inside the lock.
            var waiter = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            _resultsWaiters.Add((generation, waiter));
            return waiter.Task;
        }
    }

    /// <summary>
    /// Bounded write barrier: waits until every accepted snapshot is on disk, retrying a failed write once.
    /// </summary>
    /// <returns>True when every accepted snapshot was written within the timeout; false when a write
    /// failed or the timeout elapsed.</returns>
    public bool FlushResults(TimeSpan timeout)
    {
        try
        {
            long target;
            lock (_resultsWriterGate) target = _handedResultsGeneration;
            // The target is read once. Snapshots handed in after this point are not waited for.
            var failure = WaitForResults(target, timeout, retryFailedWrite: true);
            if (failure is null) return true;
            _logger.LogWarning(
                "call_transcriptions.json: not all saved: {Reason} - the file keeps the last save that worked; later changes were in memory only", failure);
            return false;
        }
        catch { return false; }
    }

    /// <returns>Null when the requested generation is on disk; otherwise why not (logged by the caller).</returns>
    private string? WaitForResults(long target, TimeSpan timeout, bool retryFailedWrite)
    {
        // The deadline uses the 64-bit tick count, so it does not wrap. A 1 s timeout at tick 5000
        // gives a deadline of 6000. A negative timeout other than infinite is clamped to 0, which
        // means "check once".
        long deadline = timeout == Timeout.InfiniteTimeSpan ? long.MaxValue
            : Environment.TickCount64 + Math.Max(0, (long)timeout.TotalMilliseconds);
        // When no retry is wanted, the retry counts as already used.
        bool retried = !retryFailedWrite;

        while (true)
        {
            lock (_resultsWriterGate)
            {
                bool written = false;
                while (!written && _writtenResultsGeneration < target)   // re-check after every wakeup
                {
                    if (!_resultsWriterActive)
                    {
                        // The writer stopped: retry the last failed snapshot once, if allowed.
                        if (!retried && _pendingResults == null && _unwrittenResults != null)
                        {
                            // The failed snapshot goes back to pending rather than being rewritten
                            // here, so the write still happens on the writer path that updates the
                            // written generation and wakes waiters.
                            _pendingResults = _unwrittenResults;
                            _unwrittenResults = null;
                            retried = true;
                        }
                        // The writer has stopped, the retry is used up or not allowed, and nothing
                        // is pending, so the target can never be reached by waiting.
                        if (_pendingResults == null) return "its last write failed (logged above)";
                        // Setting the active flag while still holding the gate claims the writer
                        // for this caller, so no concurrent save can start a second loop on the
                        // same pending snapshot. The loop itself runs below, outside the gate.
                        _resultsWriterActive = true;                             // this caller starts the writer below
                        // Here "written" means "leave the wait loop and start the writer", not
                        // that the snapshot is on disk. The outer loop then waits again for the
                        // target.
                        written = true;
                    }
                    else
                    {
                        long remaining = deadline - Environment.TickCount64;
                        if (remaining <= 0) return $"a write was still in progress after {timeout.TotalMilliseconds:F0} ms";
                        // Pass a clamped value explicitly so the overload cannot misread Infinity.
                        Monitor.Wait(_resultsWriterGate, (int)Math.Min(remaining, int.MaxValue));
                    }
                }
                if (!written) break;
            }
            // Never held under the gate while the writer runs.
            StartResultsWriter();
        }
        return null;
    }

    /// <summary>
    /// The process-exit drain for every pending transcript change.
    /// </summary>
    internal static void FlushResultsAtProcessExit(
        CallTranscriptionManager manager,
        Action<EventHandler> subscribe)
    {
        try
        {
            // Bounded by ResultsProcessExitFlushBound.
            subscribe((_, _) => { try { manager.FlushResults(ResultsProcessExitFlushBound); } catch { } });
        }
        catch { }
    }

    partial void OnStateChanged(CallTranscriptionState value)
    {
        // Only terminal states are recorded, so a later non-terminal state keeps the last outcome.
        if (value is CallTranscriptionState.Completed or CallTranscriptionState.Error)
            _jobEndedAs = value;
    }

    /// <summary>The language the decoder reported, or null when it is empty or "auto".</summary>
    internal static string? DetectedLanguage(TranscriptionResult decoded)
    {
        // "auto" means no language was detected, so it is treated the same as empty.
        if (!string.IsNullOrEmpty(decoded.Language) && decoded.Language != "auto")
            return decoded.Language;
        return null;
    }

    /// <summary>Converts decoded segments to the mapper's segment shape (seconds).</summary>
    internal static List<WhisperFirstMapper.WhisperSegment> ToWhisperSegments(TranscriptionResult decoded)
    {
        return decoded.Segments
            .Select(s => new WhisperFirstMapper.WhisperSegment(s.StartTime.TotalSeconds, s.EndTime.TotalSeconds, s.Text))
            .ToList();
    }

    /// <summary>The persistent speaker confirmed for a cluster, else the one attached to its first segment.</summary>
    internal static Guid? ConfirmedSpeakerId(CallTranscriptionItem item, int clusterId)
    {
        if (item.ConfirmedClusters != null && item.ConfirmedClusters.TryGetValue(clusterId, out var speakerId))
            return speakerId;
        // Without a confirmation, the first segment of the cluster decides. A cluster with no
        // segments gives null.
        return item.Segments.FirstOrDefault(s => s.SpeakerId == clusterId)?.PersistentSpeakerId;
    }

    /// <summary>True when the name is not a real speaker name.</summary>
    internal static bool IsUnnamedSpeaker(string? name)
    {
        return !PersistentSpeakerStore.HasRealName(name ?? string.Empty);
    }

    /// <summary>Cosine similarity of two embeddings, or null when they cannot be compared.</summary>
    internal static float? CosineSimilarity(float[] voice, float[] voiceprint)
    {
        // Empty vectors or vectors of different lengths give no score.
        if (voice.Length == 0 || voice.Length != voiceprint.Length)
            return null;
        double dot = 0;
        double voiceNorm = 0;
        double printNorm = 0;
        for (int i = 0; i < voice.Length; i++)
        {
            dot += (double)voice[i] * voiceprint[i];
            voiceNorm += (double)voice[i] * voice[i];
            printNorm += (double)voiceprint[i] * voiceprint[i];
        }
        // A zero vector has no direction, so null is returned. For [1,0] and [1,1] the result is
        // 1/√2 ≈ 0.707.
        if (voiceNorm > 0 && printNorm > 0)
            return (float)(dot / Math.Sqrt(voiceNorm * printNorm));
        return null;
    }

    /// <summary>Reports progress synchronously; a failing report is logged and ignored.</summary>
    private sealed class InlineProgress<T> : IProgress<T>
    {
        private readonly Action<T> _report;
        private readonly ILogger _logger;

        public InlineProgress(Action<T> report, ILogger logger)
        {
            _report = report;
            _logger = logger;
        }

        public void Report(T value)
        {
            try
            {
                _report(value);
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "A progress report failed - ignored, the job goes on");
            }
        }
    }

    private sealed record ImportFolderTarget(RecordingFolder Folder, bool Allocated);

    private sealed partial record ImportFolderPlan(
        string ReusedFolderPath,
        RecordingsLibrary Library,
        DateTimeOffset StartedAt,
        bool NeedsRecognitionAudio);
}
