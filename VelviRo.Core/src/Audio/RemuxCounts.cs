namespace VelviRo.Core.Audio;

/// <summary>
/// What a remux wrote: the video samples copied, the one-second audio chunks encoded, where the
/// written streams end and where the copied video alone ends (both in 100 ns ticks).
/// </summary>
public readonly record struct RemuxCounts(int VideoSamples, int AudioChunks, long EndTicks, long VideoEndTicks);
