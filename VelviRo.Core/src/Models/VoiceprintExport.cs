/*
 * Immutable result pairing exported bytes with speaker and emptied-embedding counts.
 */
namespace VelviRo.Core.Models;

/// <summary>
/// Record equality compares Bytes by array reference, not contents.
/// </summary>
public sealed record VoiceprintExport(
    byte[] Bytes,
    int SpeakerCount,
    int EmbeddingsEmptied);
