/*
 * Contract for capturing system audio. It raises mixed audio frames while capturing, starts from a
 * set of options, and stops asynchronously, returning a string.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;

namespace VelviRo.Core.Platform;

public interface ISystemCaptureService : IDisposable
{
    event EventHandler<MixedAudioFrameEventArgs> MixedAudioFrameAvailable;

    bool IsCapturing { get; }

    Task StartCaptureAsync(SystemCaptureOptions options, CancellationToken cancellationToken = default);

    Task<string> StopCaptureAsync();
}
