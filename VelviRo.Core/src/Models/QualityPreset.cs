/*
 * Maps a quality tag to a canonical preset string, an embedder family and a diarization method.
 */
namespace VelviRo.Core.Models;

public static class QualityPreset
{
    public const string Fast = "fast";
    public const string Precise = "precise";
    public const string GroundTruth = "ground-truth";

    /// <summary>
    /// Ordinal, case-sensitive match: null and every value other than "ground-truth" become
    /// Precise.
    /// </summary>
    public static string Normalize(string? tag)
        => tag == GroundTruth ? GroundTruth : Precise;

    /// <summary>Which embedder family a preset uses.</summary>
    public static SpeakerEmbeddingModel EmbedderFor(string? tag)
        => Normalize(tag) == Fast ? SpeakerEmbeddingModel.Fast : SpeakerEmbeddingModel.Precise;

    /// <summary>Which diarization method a preset uses.</summary>
    public static DiarizationMethod MethodFor(string? tag)
        => Normalize(tag) == Fast ? DiarizationMethod.Spectral : DiarizationMethod.Vbx;
}
