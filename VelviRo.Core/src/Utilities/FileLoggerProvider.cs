using Microsoft.Extensions.Logging;

namespace VelviRo.Core.Utilities;

/// <summary>
/// Writes log records to a plain-text file so diagnostics survive the process exiting.
/// </summary>
public sealed class FileLoggerProvider : ILoggerProvider
{
    /// <summary>Rotate once past this size.</summary>
    private const long RotateBytes = 5 * 1024 * 1024;

    private readonly string _path;
    private readonly LogLevel _minLevel;
    private readonly object _lock = new();

    public FileLoggerProvider(string path, LogLevel minLevel = LogLevel.Information)
    {
        _path = path;
        _minLevel = minLevel;
        try
        {
            // The full path has a folder even for a bare file name, so rotation below still runs.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
            // Rotation is checked only at construction, so one run can grow the file past the
            // limit; only one previous file is kept.
            if (File.Exists(path) && new FileInfo(path).Length > RotateBytes)
            {
                var old = path + ".old";
                // Deletes any earlier .old first because Move fails when the target exists.
                File.Delete(old);
                File.Move(path, old);
            }
        }
        catch
        {
            // A log sink that can't be set up must never block the app it is meant to diagnose.
        }
    }

    public ILogger CreateLogger(string categoryName) => new FileLogger(this, categoryName);

    public void Dispose() { }

    private void Write(string line)
    {
        // The lock serialises appends from all loggers sharing this provider so lines do not
        // interleave.
        lock (_lock)
        {
            try
            {
                // Opens and closes the file per line, so nothing is lost if the process exits
                // abruptly.
                File.AppendAllText(_path, line + Environment.NewLine);
            }
            catch
            {
                // Disk full or file locked — diagnostics are best-effort.
            }
        }
    }

    private sealed class FileLogger : ILogger
    {
        private readonly FileLoggerProvider _provider;
        private readonly string _category;

        public FileLogger(FileLoggerProvider provider, string category)
        {
            _provider = provider;
            // Full namespaces bury the actual line in noise; the last segment is enough.
            var dot = category.LastIndexOf('.');
            _category = dot < 0 ? category : category[(dot + 1)..];
        }

        /// <summary>
        /// Scopes are not recorded.
        /// </summary>
        public IDisposable? BeginScope<TState>(TState state) where TState : notnull => null;

        public bool IsEnabled(LogLevel logLevel) => logLevel >= _provider._minLevel;

        public void Log<TState>(LogLevel logLevel, EventId eventId, TState state,
            Exception? exception, Func<TState, Exception?, string> formatter)
        {
            if (!IsEnabled(logLevel)) return;

            // Local time with milliseconds; the exception text, including its stack trace, follows
            // on later lines.
            var text = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Abbrev(logLevel)}] {_category}: {formatter(state, exception)}";
            if (exception != null)
                text += Environment.NewLine + exception;
            _provider.Write(text);
        }

        private static string Abbrev(LogLevel l) => l switch
        {
            LogLevel.Trace => "TRC",
            LogLevel.Debug => "DBG",
            LogLevel.Information => "INF",
            LogLevel.Warning => "WRN",
            LogLevel.Error => "ERR",
            LogLevel.Critical => "CRT",
            _ => "???",
        };
    }
}
