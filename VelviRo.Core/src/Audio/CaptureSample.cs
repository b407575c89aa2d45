namespace VelviRo.Core.Audio;

/// <summary>
/// One video sample of the capture, as the container's index records it: where its bytes start in
/// the file, how many of them, its time and length on the container's clock, and whether a decoder
/// can start there without the samples before it.
/// </summary>
public readonly record struct CaptureSample(
    long Index,
    long Offset,
    int Size,
    long StartTicks,
    long DurationTicks,
    bool IsSync);
