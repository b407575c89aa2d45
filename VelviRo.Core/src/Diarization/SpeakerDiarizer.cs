using VelviRo.Core.Models;

namespace VelviRo.Core.Diarization;

/// <summary>
/// The diarization pipeline: voice activity detection, speaker embeddings over short windows of
/// each speech stretch, optional overlapped-speech detection, clustering of the windows into
/// speakers, and the speaker turns that result.
/// </summary>
public sealed class SpeakerDiarizer : IDisposable
{
    /// <summary>Receives one line for each notable clustering decision; null when nobody listens.</summary>
    public static Action<string>? Diagnostic { get; set; }

    private readonly VoiceActivityDetector _vad;
    private readonly SpeakerEmbedder _embedder;
    private double _windowSeconds = 1.5;
    private double _windowStepSeconds = 0.75;

    public float VadThreshold { get; set; } = 0.5f;

    public int MaxSpeakers { get; set; } = 21;

    public int? FixedSpeakerCount { get; set; }

    public bool OverlapDetectionEnabled { get; set; }

    public string? PyannoteModelPath { get; set; }

    /// <summary>Unit centroid voice of each speaker from the last run, keyed by speaker id.</summary>
    public IReadOnlyDictionary<int, float[]> LastClusterCentroids { get; private set; } = new Dictionary<int, float[]>();

    public IReadOnlyList<TimeRange> LastOverlapRegions { get; private set; } = Array.Empty<TimeRange>();

    /// <summary>The window embeddings of the last run, each carrying its speech stretch's index.</summary>
    public IReadOnlyList<SpeakerEmbedding> LastEmbeddings { get; private set; } = Array.Empty<SpeakerEmbedding>();

    public SpeakerDiarizer(string vadModelPath, string embeddingModelPath)
    {
        _vad = new VoiceActivityDetector(vadModelPath);
        try
        {
            _embedder = new SpeakerEmbedder(embeddingModelPath);
        }
        catch
        {
            _vad.Dispose();
            throw;
        }
    }

    /// <summary>Shorter, denser windows, for the fast embedder.</summary>
    public void UseTightWindowsForFastEmbedder()
    {
        _windowSeconds = 1.0;
        _windowStepSeconds = 0.5;
    }

    /// <summary>
    /// Diarizes 16 kHz mono <paramref name="samples"/> into speaker turns, speaker ids from 0.
    /// Turns shorter than <paramref name="minSegmentDuration"/> join the turn before them.
    /// </summary>
    public async Task<List<DiarizedSegment>> DiarizeAsync(
        float[] samples,
        float vadThreshold,
        float clusteringThreshold,
        int maxSpeakers,
        double minSegmentDuration,
        DiarizationMethod method,
        Action<(DiarizationStage Stage, double Progress)>? progress,
        CancellationToken ct = default)
    {
        progress?.Invoke((DiarizationStage.DetectingVoiceActivity, 0));
        _vad.Threshold = vadThreshold;
        var speech = await _vad.DetectSpeechAsync(
            samples, p => progress?.Invoke((DiarizationStage.DetectingVoiceActivity, p)), ct).ConfigureAwait(false);

        var windows = new List<SpeechSegment>();
        var parents = new List<int>();
        // A stretch's windows run from firstWindow[i] up to firstWindow[i + 1].
        var firstWindow = new int[speech.Count + 1];
        for (var i = 0; i < speech.Count; i++)
        {
            firstWindow[i] = windows.Count;
            foreach (var window in Windows(speech[i]))
            {
                windows.Add(window);
                parents.Add(i);
            }
        }

        firstWindow[speech.Count] = windows.Count;

        progress?.Invoke((DiarizationStage.IdentifyingSpeakers, 0));
        var embedded = await _embedder.ExtractEmbeddingsAsync(
            samples, windows, p => progress?.Invoke((DiarizationStage.IdentifyingSpeakers, p)), ct).ConfigureAwait(false);
        LastEmbeddings = embedded
            .Select(e => new SpeakerEmbedding(parents[e.SegmentIndex], e.StartTime, e.EndTime, e.Vector))
            .ToList();
        LastOverlapRegions = OverlapDetectionEnabled
            ? await DetectOverlapsAsync(samples, ct).ConfigureAwait(false)
            : Array.Empty<TimeRange>();

        progress?.Invoke((DiarizationStage.Clustering, 0));
        var clusterer = new SpeakerClusterer
        {
            Threshold = clusteringThreshold,
            MaxSpeakers = maxSpeakers,
            FixedSpeakerCount = FixedSpeakerCount,
        };
        var clusters = clusterer.Cluster(embedded, method);
        var speakerOfWindow = new int?[windows.Count];
        for (var j = 0; j < embedded.Count; j++)
        {
            speakerOfWindow[embedded[j].SegmentIndex] = clusters.SpeakerAssignments[j];
        }

        LastClusterCentroids = Centroids(embedded, clusters.SpeakerAssignments);
        var turns = new List<DiarizedSegment>();
        for (var i = 0; i < speech.Count; i++)
        {
            var count = firstWindow[i + 1] - firstWindow[i];
            turns.AddRange(Turns(speech[i], windows.GetRange(firstWindow[i], count),
                speakerOfWindow.AsSpan(firstWindow[i], count).ToArray(), minSegmentDuration));
        }

        progress?.Invoke((DiarizationStage.Clustering, 1));
        Diagnostic?.Invoke($"diarization: {speech.Count} speech stretch(es), {embedded.Count} window(s), {clusters.SpeakerCount} speaker(s), {turns.Count} turn(s)");
        return turns;
    }

    /// <summary>Windows of the configured length and step across a speech stretch, the last one flush with its end.</summary>
    private IEnumerable<SpeechSegment> Windows(SpeechSegment stretch)
    {
        if (stretch.Duration <= _windowSeconds)
        {
            yield return stretch;
            yield break;
        }

        for (var start = stretch.StartTime; ; start += _windowStepSeconds)
        {
            if (start + _windowSeconds >= stretch.EndTime)
            {
                yield return new SpeechSegment(stretch.EndTime - _windowSeconds, stretch.EndTime);
                yield break;
            }

            yield return new SpeechSegment(start, start + _windowSeconds);
        }
    }

    /// <summary>
    /// The turns of one speech stretch: overlapping windows are cut at the middle of their
    /// overlap, a window without an embedding takes the nearest embedded window's speaker, and
    /// neighbouring pieces of one speaker join. A stretch with no embedded window gives no turn.
    /// </summary>
    private static IEnumerable<DiarizedSegment> Turns(
        SpeechSegment stretch, List<SpeechSegment> windows, int?[] speakers, double minSegmentDuration)
    {
        var embedded = Enumerable.Range(0, windows.Count).Where(w => speakers[w].HasValue).ToList();
        if (embedded.Count == 0)
        {
            yield break;
        }

        var pieces = new List<DiarizedSegment>();
        for (var w = 0; w < windows.Count; w++)
        {
            var speaker = speakers[embedded.MinBy(e => Math.Abs(e - w))]!.Value;
            var start = w == 0 ? stretch.StartTime : (windows[w].StartTime + windows[w - 1].EndTime) / 2;
            var end = w == windows.Count - 1 ? stretch.EndTime : (windows[w + 1].StartTime + windows[w].EndTime) / 2;
            pieces.Add(new DiarizedSegment { SpeakerId = speaker, StartTime = start, EndTime = end });
        }

        JoinSameSpeaker(pieces);
        // A turn shorter than the minimum joins the turn before it; the first one joins the next.
        int shortIndex;
        while (pieces.Count > 1
               && (shortIndex = pieces.FindIndex(p => p.EndTime - p.StartTime < minSegmentDuration)) >= 0)
        {
            var into = pieces[shortIndex > 0 ? shortIndex - 1 : 1];
            into.StartTime = Math.Min(into.StartTime, pieces[shortIndex].StartTime);
            into.EndTime = Math.Max(into.EndTime, pieces[shortIndex].EndTime);
            pieces.RemoveAt(shortIndex);
            JoinSameSpeaker(pieces);
        }

        foreach (var piece in pieces)
        {
            yield return piece;
        }
    }

    private static void JoinSameSpeaker(List<DiarizedSegment> pieces)
    {
        for (var p = pieces.Count - 1; p > 0; p--)
        {
            if (pieces[p].SpeakerId == pieces[p - 1].SpeakerId)
            {
                pieces[p - 1].EndTime = pieces[p].EndTime;
                pieces.RemoveAt(p);
            }
        }
    }

    private static Dictionary<int, float[]> Centroids(IReadOnlyList<SpeakerEmbedding> embedded, int[] assignments)
    {
        var centroids = new Dictionary<int, float[]>();
        foreach (var group in Enumerable.Range(0, embedded.Count).GroupBy(j => assignments[j]))
        {
            // The embedder's vectors are already unit length, so their sum points at the centroid.
            var sum = new float[embedded[group.First()].Vector.Length];
            foreach (var j in group)
            {
                for (var d = 0; d < sum.Length; d++) sum[d] += embedded[j].Vector[d];
            }

            centroids[group.Key] = SpeakerEmbedder.L2Normalize(sum);
        }

        return centroids;
    }

    private async Task<IReadOnlyList<TimeRange>> DetectOverlapsAsync(float[] samples, CancellationToken ct)
    {
        if (PyannoteModelPath is null || !File.Exists(PyannoteModelPath))
        {
            Diagnostic?.Invoke("diarization: overlap detection skipped - the overlap model is not on disk");
            return Array.Empty<TimeRange>();
        }

        using var detector = PyannoteOverlapDetector.Load(PyannoteModelPath);
        return await detector.DetectOverlapsAsync(samples, ct).ConfigureAwait(false);
    }

    public void Dispose()
    {
        _vad.Dispose();
        _embedder.Dispose();
    }
}
