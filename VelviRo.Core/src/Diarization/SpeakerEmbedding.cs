namespace VelviRo.Core.Diarization;

/// <summary>
/// A speaker embedding vector with the index and time span of the segment it
/// was computed from.
/// </summary>
public sealed class SpeakerEmbedding
{
    /// <summary>Index of the source segment.</summary>
    public int SegmentIndex { get; }

    /// <summary>Segment start time in seconds.</summary>
    public double StartTime { get; }

    /// <summary>Segment end time in seconds.</summary>
    public double EndTime { get; }

    /// <summary>The embedding vector.</summary>
    public float[] Vector { get; }

    /// <summary>
    /// The vector array is stored as given, not copied, so later changes by the caller show
    /// through.
    /// </summary>
    public SpeakerEmbedding(int segmentIndex, double startTime, double endTime, float[] vector)
    {
        SegmentIndex = segmentIndex;
        StartTime = startTime;
        EndTime = endTime;
        Vector = vector;
    }
}
