/*
 * Transcription quality levels, and whether the audio came from voice or from a call.
 */
namespace VelviRo.Core.Models;

public enum TranscriptionQuality
{
    Precise = 0,
    Pro = 1,
}

public enum TranscriptionSource
{
    Voice = 0,
    Call = 1,
}
