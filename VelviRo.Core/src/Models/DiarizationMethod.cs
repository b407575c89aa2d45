/*
 * Choices of speaker clustering method and of speaker embedding model, fast or precise.
 */
namespace VelviRo.Core.Models;

public enum DiarizationMethod
{
    Spectral = 0,
    CosineThreshold = 1,
    TwoPassRefinement = 2,
    Vbx = 3,
}

public enum SpeakerEmbeddingModel
{
    Fast = 0,
    Precise = 1,
}

public static class DiarizationMethodExtensions
{
    /// <summary>The method's name as a transcript records it.</summary>
    public static string DisplayName(this DiarizationMethod method) => method switch
    {
        DiarizationMethod.Spectral => "Spectral",
        DiarizationMethod.CosineThreshold => "Cosine threshold",
        DiarizationMethod.TwoPassRefinement => "Two-pass refinement",
        DiarizationMethod.Vbx => "VBx",
        _ => method.ToString(),
    };
}
