/*
 * Shared app-state definitions: fixed hotkey id strings, the audio engine contract for recording,
 * and the dictation recording states.
 */
using System;
using System.Runtime.Versioning;
using VelviRo.Core.Models;
using VelviRo.Core.Platform;

namespace VelviRo.Core.State;

public static class HotkeyIds
{
    /// <summary>
    /// Ids are plain strings matched by value, so each of the four must stay distinct.
    /// </summary>
    public const string ToggleRecording = "toggle-recording";
    public const string CancelRecording = "cancel-recording";
    public const string ClipboardHistory = "clipboard-history";
    public const string EscapeStop = "escape-stop";
}

/// <summary>
/// Start, then stop to get the recorded float samples; level changes arrive as float events while
/// recording.
/// </summary>
public interface IAudioEngine : IDisposable
{
    event EventHandler<float> AudioLevelChanged;

    void StartRecording();

    float[] StopRecording();

    bool IsRecording { get; }
}

/// <summary>
/// Error sits apart from the Idle, Recording and Transcribing cycle.
/// </summary>
public enum RecordingState
{
    Idle = 0,
    Recording = 1,
    Transcribing = 2,
    Error = 3,
}
