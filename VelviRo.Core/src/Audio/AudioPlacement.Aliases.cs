namespace VelviRo.Core.Audio;

/// <summary>
/// Result of placing recorded audio against the first composited video frame.
/// </summary>
public readonly partial record struct AudioPlacement
{
    /// <summary>
    /// Extra lead (positive) or trim (negative) relative to the first frame.
    /// </summary>
    public TimeSpan Offset => Applied;

    /// <summary>Start threshold in ticks. 0 = immediate.</summary>
    public long StartTicks => LeadingGapTicks;

    /// <summary>Samples to drop from the head of the track (0 when none).</summary>
    public int TrimSamples => SkipSamples;

    /// <summary>
    /// True if the raw offset was corrupt — beyond <see cref="AudioVideoSync.MaxOffset"/>
    /// or so negative that the whole buffer would be trimmed.
    /// </summary>
    public bool IsCorrupt => Rejected;
}
