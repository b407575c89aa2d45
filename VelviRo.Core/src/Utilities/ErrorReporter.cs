/*
 * Keeps a JSON file of at most the newest 100 error and fatal entries in a folder under local
 * application data, through a single lazily created instance. Initialize routes unhandled and
 * unobserved-task exceptions into the same log, so crashes are recorded only after it is called.
 * Each append reads the whole file, adds the entry, trims the list and rewrites the file through a
 * temporary file, under a lock shared with ClearLog. HasPreviousCrash, ReadLog and ClearLog let a
 * later run inspect the recorded entries and then discard them.
 */
#nullable enable
using System.Text.Json;

namespace VelviRo.Core.Utilities;

public sealed class ErrorReporter
{
    private static ErrorReporter? _instance;
    /// <summary>
    /// The first access runs the constructor, which creates the data folder.
    /// </summary>
    public static ErrorReporter Instance => _instance ??= new ErrorReporter();

    private readonly string _logFilePath;
    private readonly object _lock = new();

    private ErrorReporter()
    {
        var dataDir = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "Lesskeys");
        Directory.CreateDirectory(dataDir);
        _logFilePath = Path.Combine(dataDir, "error_log.json");
    }

    public void Initialize()
    {
        // Each call adds another subscription, so calling this twice logs every exception twice.
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    public bool HasPreviousCrash()
    {
        // Two bytes is the length of an empty JSON array "[]", so any stored entry counts here,
        // Error as well as Fatal.
        return File.Exists(_logFilePath) && new FileInfo(_logFilePath).Length > 2;
    }

    public void LogError(string source, string message, string? stackTrace = null)
    {
        var entry = new ErrorEntry
        {
            Timestamp = DateTime.UtcNow,
            Level = "Error",
            Source = source,
            Message = message,
            StackTrace = stackTrace,
        };
        AppendEntry(entry);
    }

    public void LogFatal(string source, string message, string? stackTrace = null)
    {
        var entry = new ErrorEntry
        {
            Timestamp = DateTime.UtcNow,
            Level = "Fatal",
            Source = source,
            Message = message,
            StackTrace = stackTrace,
        };
        AppendEntry(entry);
    }

    public List<ErrorEntry> ReadLog()
    {
        // Reads without taking the lock; a missing, unreadable or corrupt file yields an empty
        // list.
        if (!File.Exists(_logFilePath))
            return new List<ErrorEntry>();

        try
        {
            var json = File.ReadAllText(_logFilePath);
            return JsonSerializer.Deserialize<List<ErrorEntry>>(json) ?? new List<ErrorEntry>();
        }
        catch
        {
            return new List<ErrorEntry>();
        }
    }

    public void ClearLog()
    {
        lock (_lock)
        {
            if (File.Exists(_logFilePath))
                File.Delete(_logFilePath);
        }
    }

    private void OnUnhandledException(object? sender, UnhandledExceptionEventArgs e)
    {
        if (e.ExceptionObject is Exception ex)
        {
            LogFatal("UnhandledException", ex.Message, ex.StackTrace);
        }
    }

    private void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e)
    {
        LogError("UnobservedTaskException", e.Exception.Message, e.Exception.StackTrace);
        // Marks the exception observed so the runtime treats it as handled once it has been
        // logged.
        e.SetObserved();
    }

    private void AppendEntry(ErrorEntry entry)
    {
        lock (_lock)
        {
            try
            {
                var entries = ReadLogUnsafe();
                entries.Add(entry);

                if (entries.Count > 100)
                {
                    // Keeps the newest entries: with 101 entries, Skip(1) drops the oldest.
                    entries = entries.Skip(entries.Count - 100).ToList();
                }

                var json = JsonSerializer.Serialize(entries, new JsonSerializerOptions { WriteIndented = true });
                // Writing the full file beside the log and then moving it over the log replaces it
                // in one step, so a failure mid-write leaves the previous log intact.
                var tempPath = _logFilePath + ".tmp";
                File.WriteAllText(tempPath, json);
                File.Move(tempPath, _logFilePath, overwrite: true);
            }
            catch
            {
                // Silently ignore write failures to prevent crash-reporting-crash loops
            }
        }
    }

    /// <summary>
    /// Same as ReadLog but called only while the lock is held; a corrupt file reads as empty, so
    /// the next append replaces it with just the new entry.
    /// </summary>
    private List<ErrorEntry> ReadLogUnsafe()
    {
        if (!File.Exists(_logFilePath))
            return new List<ErrorEntry>();

        try
        {
            var json = File.ReadAllText(_logFilePath);
            return JsonSerializer.Deserialize<List<ErrorEntry>>(json) ?? new List<ErrorEntry>();
        }
        catch
        {
            return new List<ErrorEntry>();
        }
    }
}

/// <summary>
/// One log record, serialized with System.Text.Json default property names; Timestamp comes from
/// DateTime.UtcNow in LogError and LogFatal.
/// </summary>
public sealed class ErrorEntry
{
    public DateTime Timestamp { get; set; }
    public string Level { get; set; } = "Error";
    public string Source { get; set; } = string.Empty;
    public string Message { get; set; } = string.Empty;
    public string? StackTrace { get; set; }
}
