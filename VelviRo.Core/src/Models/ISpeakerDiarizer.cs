namespace VelviRo.Core.Models;

/// <summary>
/// Splits a recording's audio into speaker turns. A call job diarizes through it, then reads the
/// clusters' centroid voices and keeps the embeddings beside the recording.
/// </summary>
public interface ISpeakerDiarizer
{
    /// <summary>Per-cluster centroid voices from the last diarization, keyed by speaker id.</summary>
    IReadOnlyDictionary<int, float[]> LastClusterCentroids { get; }

    /// <summary>
    /// Diarizes 16 kHz mono <paramref name="samples"/>, reporting the call state each stage is in.
    /// </summary>
    Task<List<DiarizedSegment>> DiarizeAsync(
        float[] samples,
        double clusteringThreshold,
        double minSegmentDuration,
        DiarizationMethod diarizationMethod,
        IProgress<(CallTranscriptionState State, double Progress)>? progress,
        CancellationToken ct = default);

    /// <summary>
    /// Writes the last diarization's embeddings into <paramref name="folder"/>; false when there
    /// were none or the write failed.
    /// </summary>
    Task<bool> WriteEmbeddingsSidecarAsync(string folder);
}
