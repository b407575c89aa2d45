using VelviRo.Core.Diarization;

namespace VelviRo.Core.Diarization;

/// <summary>
/// Hierarchical-agglomerative-clustering result: 1-based speaker IDs
/// aligned with the segmentation input, plus the cluster count.
/// </summary>
public sealed class ClusterResult
{
    /// <summary>
    /// Each entry is a 1-based speaker ID in the same order as the segmentation input.
    /// </summary>
    public int[] SpeakerAssignments { get; }
    /// <summary>
    /// Number of clusters found; IDs run from 1 to this count.
    /// </summary>
    public int SpeakerCount { get; }

    public ClusterResult(int[] speakerAssignments, int speakerCount)
    {
        SpeakerAssignments = speakerAssignments;
        SpeakerCount = speakerCount;
    }
}
