namespace VelviRo.Platform.Windows;

/// <summary>
/// One row of a process snapshot: enough to rebuild the process tree (pid ->
/// parent pid), to name the image, to time-order two pids (the start time), and
/// to know which session a process lives in. No native types, so the code that
/// builds on this is testable off the machine it would run on.
/// </summary>
public readonly record struct ProcessEntry(
    int Pid,
    int ParentPid,
    string ImageName,
    long StartTime = 0,
    // The process's session; -1 when it is unknown.
    int SessionId = -1);
