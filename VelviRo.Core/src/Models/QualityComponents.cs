namespace VelviRo.Core.Models;

/// <summary>
/// Diarization component bundle for a given <see cref="TranscriptionQuality"/>.
/// </summary>
public sealed class QualityComponents
{
    /// <summary>Identifier of the speaker-embedding model.</summary>
    public required string EmbedderModelId { get; init; }

    /// <summary>Whether overlap-aware diarization is used.</summary>
    public required bool UseOverlapDetection { get; init; }

    /// <summary>Clustering method used by the diarizer.</summary>
    public required DiarizationMethod ClusteringMethod { get; init; }
}

/// <summary>
/// Extension methods on <see cref="TranscriptionQuality"/>.
/// </summary>
public static class TranscriptionQualityExtensions
{
    /// <summary>
    /// Unnamed enum values fall back to the enum name, so new presets still display.
    /// </summary>
    public static string DisplayName(this TranscriptionQuality q) => q switch
    {
        TranscriptionQuality.Precise => "Precise",
        TranscriptionQuality.Pro => "Pro",
        _ => q.ToString(),
    };

    /// <summary>
    /// One-line user-facing description of what the preset trades off.
    /// </summary>
    public static string Description(this TranscriptionQuality q) => q switch
    {
        TranscriptionQuality.Precise => "Default. Lightweight embedder, fast on most hardware. Best quality-per-second for everyday use.",
        TranscriptionQuality.Pro => "Largest embedder + overlap-aware diarization + HMM clustering. Best output quality. ~3× slower; ~120 MB additional ONNX downloads.",
        _ => string.Empty,
    };

    /// <summary>
    /// Concrete diarization components for the preset.
    /// </summary>
    public static QualityComponents Resolve(this TranscriptionQuality q) => q switch
    {
        TranscriptionQuality.Pro => new QualityComponents
        {
            EmbedderModelId = "wespeaker_resnet293",
            UseOverlapDetection = true,
            ClusteringMethod = DiarizationMethod.Vbx,
        },
        _ => new QualityComponents
        {
            EmbedderModelId = "wespeaker_resnet34",
            UseOverlapDetection = false,
            ClusteringMethod = DiarizationMethod.CosineThreshold,
        },
    };
}
