namespace VelviRo.Platform.Windows;

/// <summary>
/// One active capture session of an allowed comms process, as observed this poll.
/// </summary>
/// <param name="ProcessName">The process that owns the session.</param>
/// <param name="ProcessId">Its process id.</param>
/// <param name="IsBrowser">Whether the process is a browser.</param>
/// <param name="NeedsItsCallInFront">Whether the session only counts while a window of its call is in front.</param>
public readonly record struct CaptureSessionInfo(string ProcessName, int ProcessId, bool IsBrowser,
    bool NeedsItsCallInFront = false);
