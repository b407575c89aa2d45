namespace VelviRo.Core.Audio;

/// <summary>
/// Pace report for a video capture that fell short of its frame rate.
///
/// <para><see cref="MeanWriteMs"/> defaults to zero.</para>
/// </summary>
public sealed record VideoPaceShortfall(
    double VideoSeconds,
    int Fps,
    int FramesDropped,
    double MeanCostMs,
    double BusyShare,
    double MeanWriteMs = 0);
