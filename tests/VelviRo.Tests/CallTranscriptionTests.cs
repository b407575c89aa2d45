/*
 * Checks the call-transcription manager and its helpers in isolation. A scripted engine and a
 * fixed two-speaker diarizer feed the manager's whisper-first path, while the mapper, coverage
 * guard and repetition suppressor are called directly with hand-built inputs. Each manager test
 * gets its own temporary folder holding the model store, history file and results file, so results
 * saved by one test never reach another.
 */
using Microsoft.Extensions.Logging.Abstractions;
using VelviRo.Core.Models;
using VelviRo.Core.Transcription;
using VelviRo.Core.Utilities;
using Xunit;

namespace VelviRo.Tests;

public class CallTranscriptionTests
{
    /// <summary>
    /// Returns the segments given at construction joined by spaces, always tagged English, with a
    /// duration of the sample count over 16,000. One second of input reports one second, and with
    /// no segments the text is empty.
    /// </summary>
    private sealed class ScriptedEngine(params TranscriptionSegment[] segments) : ITranscriptionEngine
    {
        public bool IsModelLoaded => true;
        public Task LoadModelAsync(string modelPath, IProgress<double>? progress = null, CancellationToken cancellationToken = default) => Task.CompletedTask;
        public Task<TranscriptionResult> TranscribeAsync(float[] samples, TranscriptionOptions options, CancellationToken cancellationToken = default) =>
            Task.FromResult(new TranscriptionResult(string.Join(" ", segments.Select(s => s.Text)), "en", segments, TimeSpan.FromSeconds(samples.Length / 16000d)));
        public void Dispose() { }
    }

    /// <summary>
    /// Whatever audio it gets, always reports two back-to-back ten-second turns, speaker 0 then
    /// speaker 1, and writes no embeddings sidecar.
    /// </summary>
    private sealed class TwoSpeakers : ISpeakerDiarizer
    {
        public IReadOnlyDictionary<int, float[]> LastClusterCentroids { get; } = new Dictionary<int, float[]>();
        public Task<List<DiarizedSegment>> DiarizeAsync(float[] samples, double clusteringThreshold, double minSegmentDuration,
            DiarizationMethod diarizationMethod, IProgress<(CallTranscriptionState State, double Progress)>? progress, CancellationToken ct = default) =>
            Task.FromResult(new List<DiarizedSegment>
            {
                new() { StartTime = 0, EndTime = 10, SpeakerId = 0 },
                new() { StartTime = 10, EndTime = 20, SpeakerId = 1 },
            });
        public Task<bool> WriteEmbeddingsSidecarAsync(string folder) => Task.FromResult(false);
    }

    private static string Words(int n) => string.Join(" ", Enumerable.Repeat("word", n));

    /// <summary>
    /// Model store, history and results file all live in the given folder. Two managers built on
    /// the same folder therefore read the same results file, which is how the saved-recordings test
    /// sees items written before construction.
    /// </summary>
    private static CallTranscriptionManager Manager(string dir) =>
        new(new ModelManager(NullLogger<ModelManager>.Instance, null, dir),
            new TranscriptionHistory(NullLogger<TranscriptionHistory>.Instance, Path.Combine(dir, "history.json")),
            resultsFilePath: Path.Combine(dir, "call_transcriptions.json"))
        { ResultsWriteInBackground = false };

    [Fact]
    public void FreeTierWithoutAVerifiableMeterListsTheCallUntranscribed()
    {
        var dir = Directory.CreateTempSubdirectory("velviro-ctm").FullName;
        var manager = Manager(dir);

        // The audio loader ignores the missing call.wav and hands back one second of silence. The
        // call must still be listed, blocked, with no segments.
        var outcome = manager.TranscribeCallWhisperFirstAsync(Path.Combine(dir, "call.wav"),
            (_, _, _) => Task.FromResult(new float[16000]), new TwoSpeakers(),
            (_, _) => Task.FromResult<ITranscriptionEngine>(new ScriptedEngine())).GetAwaiter().GetResult();

        Assert.True(outcome.Blocked);
        Assert.Empty(Assert.Single(manager.Results).Segments);
    }

    [Fact]
    public void SavedRecordingsAreListedInFullStraightAfterConstruction()
    {
        var dir = Directory.CreateTempSubdirectory("velviro-ctm").FullName;
        JsonPersistence.Save(Path.Combine(dir, "call_transcriptions.json"),
            new List<CallTranscriptionItem> { new() { FileName = "a.wav" }, new() { FileName = "b.wav" } });

        Assert.Equal(2, Manager(dir).Results.Count);
    }

    [Fact]
    public void DecodedSegmentsGoToTheSpeakerTheyOverlapMost()
    {
        var decoded = new TranscriptionResult("", "en", [
            new(TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(9), "hello there"),
            new(TimeSpan.FromSeconds(8), TimeSpan.FromSeconds(19), "hi back"),
            new(TimeSpan.FromSeconds(25), TimeSpan.FromSeconds(26), "after the call")], TimeSpan.FromSeconds(26));
        // Worked through: 1–9 s overlaps speaker 0 for 8 s and speaker 1 not at all. 8–19 s
        // overlaps speaker 0 for 2 s and speaker 1 for 9 s, so it goes to 1. 25–26 s touches no
        // turn and is left out of the mapped list.
        var turns = new WhisperFirstMapper.DiarizationSegment[] { new(0, 10, 0), new(10, 20, 1) };

        var mapped = WhisperFirstMapper.Map(CallTranscriptionManager.ToWhisperSegments(decoded), turns);

        Assert.Equal(new[] { (0, "hello there"), (1, "hi back") }, mapped.Select(s => (s.SpeakerId, s.Text)));
    }

    [Fact]
    public void ThinTimedDecodeIsRetriedAndTheRetryKeptOnlyAboveTheBar()
    {
        var speech = new[] { new CoverageGuard.TimeRange(0, 20), new CoverageGuard.TimeRange(10, 30) };

        // A blank marker plus five words is thin enough to retry and eighteen words is not. With
        // the flag false, no retry is asked even for five words.
        Assert.True(CoverageGuard.Judge(["[BLANK_AUDIO]", Words(5)], true, speech).Retry);
        Assert.False(CoverageGuard.Judge([Words(18)], true, speech).Retry);
        Assert.False(CoverageGuard.Judge([Words(5)], false, speech).Retry);
        // Against 30 s of speech the retry is kept at 18 words and dropped at 17, so the bar for
        // 30 s lies between those two counts.
        Assert.True(CoverageGuard.JudgeRetry([Words(18)], 30).Keep);
        Assert.False(CoverageGuard.JudgeRetry([Words(17)], 30).Keep);
    }

    [Fact]
    public void DecoderLoopsAreCutAfterTwoRepeatsInFiveSegments()
    {
        var texts = new[] { "Thanks.", "thanks", "THANKS!", "other", "thanks" };
        // With a window of 5 and a limit of 2, case and trailing punctuation are ignored when
        // texts are compared. So THANKS! and the last thanks are dropped as further repeats, while
        // other stays.
        var kept = RepetitionSuppressor.Suppress(texts.Select(t => new DiarizedSegment { Text = t }).ToList(), 5, 2);

        Assert.Equal(new[] { "Thanks.", "thanks", "other" }, kept.Select(s => s.Text));
    }
}
