/*
 * Recording contract: start recording, receive float level events, then stop to get the recorded
 * float samples.
 */
using System;

namespace VelviRo.Core.Platform;

public interface IAudioCaptureEngine : IDisposable
{
    event EventHandler<float> AudioLevelChanged;

    bool IsRecording { get; }

    void StartRecording();

    float[] StopRecording();
}
