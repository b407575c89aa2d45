namespace VelviRo.Core.Transcription;

/// <summary>
/// Snapshot of a ggml backend device as the whisper.cpp native library reports it.
/// </summary>
public readonly record struct GgmlDeviceInfo(
    int Index,
    string Name,
    string Description,
    GgmlDeviceType Type,
    ulong FreeBytes,
    ulong TotalBytes);
