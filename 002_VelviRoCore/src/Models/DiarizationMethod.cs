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
