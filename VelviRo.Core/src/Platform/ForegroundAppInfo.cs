/*
 * Groups an application's display name, process name and executable path into one immutable value
 * record.
 */
namespace VelviRo.Core.Platform;

public sealed record ForegroundAppInfo(string DisplayName, string ProcessName, string ExecutablePath);
