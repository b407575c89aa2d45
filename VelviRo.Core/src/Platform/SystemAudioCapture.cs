/*
 * Describes a capture session through init-only options and hands each batch of mixed float
 * samples to event handlers.
 */
using System;
using NAudio.Wave;

namespace VelviRo.Core.Platform;

/// <summary>
/// Options for a capture session: optional video target, microphone and output file.
/// </summary>
public sealed record SystemCaptureOptions
{
    public bool CaptureVideo { get; init; }

    public string? VideoTargetId { get; init; }

    public string? MicDeviceId { get; init; }

    public required string OutputFilePath { get; init; }
}

/// <summary>
/// Carries newly mixed float samples.
/// </summary>
public sealed class MixedAudioFrameEventArgs : EventArgs
{
    /// <summary>
    /// Keeps the caller's array itself, so later writes to it show through Samples.
    /// </summary>
    public MixedAudioFrameEventArgs(float[] samples) => Samples = samples;

    public float[] Samples { get; }
}
