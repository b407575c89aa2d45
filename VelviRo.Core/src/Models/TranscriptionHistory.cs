using System.Text.Json;
using System.Text.Json.Serialization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using VelviRo.Core.Utilities;

namespace VelviRo.Core.Models;

/// <summary>
/// A transcript entry with provenance fields (model/language/duration).
/// </summary>
public sealed class HistoryItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string Text { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public string? ModelName { get; set; }
    public string? Language { get; set; }
    public double? DurationSeconds { get; set; }
    public TranscriptionSource Source { get; set; }

    [JsonIgnore]
    public string Preview
    {
        get
        {
            // With no non-empty line, for example an all-newline text, this falls back to the
            // whole text.
            string firstLine = Text.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? Text;
            // The preview is cut at 50 characters, with "..." added only when something was cut.
            return firstLine.Length > 50 ? $"{firstLine[..50]}..." : firstLine;
        }
    }

    [JsonIgnore]
    public string FormattedTime => DisplayDates.FormattedTime(Timestamp);

    [JsonIgnore]
    public string RelativeTime => DisplayDates.RelativeTime(Timestamp);
}

/// <summary>
/// Persistent transcription history at %LOCALAPPDATA%\Lesskeys\transcription_history.json.
/// Thread-safe.
/// </summary>
public sealed class TranscriptionHistory : ObservableObject
{
    private readonly ILogger<TranscriptionHistory> _logger;
    private readonly string _historyFilePath;
    private readonly object _gate = new();
    private List<HistoryItem> _items = [];
    private bool _saveRequested;
    private bool _saverActive;

    /// <summary>Damaged-file save protection (see <see cref="SaveGuard"/>).</summary>
    private readonly SaveGuard _saveGuard = new();

    /// <summary>Why saving was disabled at load (partial salvage or damaged file), else null.</summary>
    public string? SavesDisabledReason => _saveGuard.DisabledReason;

    public TranscriptionHistory(ILogger<TranscriptionHistory> logger, string? historyFilePathOverride = null)
    {
        _logger = logger;

        if (historyFilePathOverride is not null)
        {
            // Test seam so unit tests never touch the user's real history.
            _historyFilePath = historyFilePathOverride;
            Directory.CreateDirectory(Path.GetDirectoryName(_historyFilePath)!);
        }
        else
        {
            string appDataPath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Elrirex");
            Directory.CreateDirectory(appDataPath);
            _historyFilePath = Path.Combine(appDataPath, "transcription_history.json");
        }

        // Loading runs before the object is visible to other threads, yet it still takes the lock
        // when swapping in the loaded list.
        LoadHistory();
    }

    public IReadOnlyList<HistoryItem> Items
    {
        get
        {
            lock (_gate)
            {
                // Callers get a copy, so they can enumerate it while other threads change the
                // history.
                return [.. _items];
            }
        }
    }

    /// <summary>
    /// Voice transcripts only (excludes call captures). Calls have their own
    /// view (<see cref="CallItems"/>).
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<HistoryItem> VoiceItems =>
        Items.Where(i => i.Source == TranscriptionSource.Voice).ToList();

    /// <summary>
    /// Call transcripts only.
    /// </summary>
    [JsonIgnore]
    public IReadOnlyList<HistoryItem> CallItems =>
        Items.Where(i => i.Source == TranscriptionSource.Call).ToList();

    public void AddItem(
        string text,
        string? modelName = null,
        string? language = null,
        double? durationSeconds = null,
        TranscriptionSource source = TranscriptionSource.Voice)
    {
        // Empty or whitespace-only text is dropped without saving or raising a change.
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        var item = new HistoryItem
        {
            Text = text,
            Timestamp = DateTime.UtcNow,
            ModelName = modelName,
            Language = language,
            DurationSeconds = durationSeconds,
            Source = source,
        };

        lock (_gate)
        {
            // Index 0 is always the newest entry; ReplaceLastOrAdd and the exports depend on this
            // order.
            _items.Insert(0, item); // newest first
        }

        SaveHistory();
        OnPropertyChanged(nameof(Items));
    }

    public List<HistoryItem> Search(string query, TranscriptionSource? source = null)
    {
        IEnumerable<HistoryItem> items = Items;
        if (source is { } s)
        {
            items = items.Where(i => i.Source == s);
        }

        if (!string.IsNullOrWhiteSpace(query))
        {
            items = items.Where(i => i.Text.Contains(query, StringComparison.OrdinalIgnoreCase));
        }

        return items.ToList();
    }

    /// <summary>
    /// Replaces the most recent item in place (no duplicate), or adds one when
    /// the history is empty.
    /// </summary>
    public void ReplaceLastOrAdd(string text, string? modelName = null, string? language = null)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return;
        }

        bool replaced;
        lock (_gate)
        {
            // The replacement gets a new Id and resets Source to its default and DurationSeconds
            // to null, so nothing of the old entry carries over.
            replaced = _items.Count > 0;
            if (replaced)
            {
                _items[0] = new HistoryItem
                {
                    Text = text,
                    Timestamp = DateTime.UtcNow,
                    ModelName = modelName,
                    Language = language,
                };
            }
        }

        if (replaced)
        {
            SaveHistory();
            OnPropertyChanged(nameof(Items));
        }
        else
        {
            // This runs outside the lock, so another thread may add an item between the check and
            // this call.
            AddItem(text, modelName, language);
        }
    }

    public void DeleteItem(HistoryItem item)
    {
        lock (_gate)
        {
            // Items are matched by Id, not by reference, so a copy taken from Items still deletes
            // the stored entry.
            _items.RemoveAll(i => i.Id == item.Id);
        }

        SaveHistory();
        OnPropertyChanged(nameof(Items));
    }

    public void DeleteItemAt(int index)
    {
        bool removed;
        lock (_gate)
        {
            // An index out of range is ignored, with no save and no change notification.
            removed = index >= 0 && index < _items.Count;
            if (removed)
            {
                _items.RemoveAt(index);
            }
        }

        if (removed)
        {
            SaveHistory();
            OnPropertyChanged(nameof(Items));
        }
    }

    public void Clear()
    {
        lock (_gate)
        {
            _items.Clear();
        }

        SaveHistory();
        OnPropertyChanged(nameof(Items));
    }

    public async Task<string> ExportAsync(ExportFormat format, string? outputPath = null)
    {
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss", System.Globalization.CultureInfo.InvariantCulture);
        // A single snapshot is used so every format sees one consistent list even while the
        // history changes.
        var snapshot = Items;

        (string extension, string content) = format switch
        {
            ExportFormat.PlainText => (".txt", ExportAsPlainText(snapshot)),
            ExportFormat.Json => (".json", ExportAsJson(snapshot)),
            ExportFormat.Csv => (".csv", ExportAsCsv(snapshot)),
            _ => throw new ArgumentOutOfRangeException(nameof(format)),
        };

        // The file name uses local time, while JSON export and CSV timestamps stay in UTC.
        string filePath = outputPath ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments),
            $"elrirex_history_{timestamp}{extension}");

        await File.WriteAllTextAsync(filePath, content);
        return filePath;
    }

    private static string ExportAsPlainText(IReadOnlyList<HistoryItem> items)
    {
        var lines = new List<string>
        {
            "Elrirex Transcription History",
            $"Exported: {DateTime.Now}",
            new('=', 50),
            string.Empty,
        };

        foreach (var item in items)
        {
            lines.Add($"[{item.FormattedTime}]");
            lines.Add(item.Text);
            lines.Add(string.Empty);
            lines.Add(new string('-', 30));
            lines.Add(string.Empty);
        }

        return string.Join(Environment.NewLine, lines);
    }

    private static string ExportAsJson(IReadOnlyList<HistoryItem> items)
    {
        var exportObj = new
        {
            exportDate = DateTime.UtcNow,
            totalItems = items.Count,
            items,
        };

        return JsonSerializer.Serialize(
            exportObj,
            new JsonSerializerOptions
            {
                WriteIndented = true,
                PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            });
    }

    private static string ExportAsCsv(IReadOnlyList<HistoryItem> items)
    {
        var lines = new List<string> { "\"Timestamp\",\"Text\"" };

        foreach (var item in items)
        {
            // Quotes are doubled per CSV quoting and newlines are flattened to spaces so each
            // entry stays on one line; carriage returns are left in place.
            string escapedText = item.Text.Replace("\"", "\"\"").Replace("\n", " ");
            lines.Add($"\"{item.Timestamp:O}\",\"{escapedText}\"");
        }

        return string.Join(Environment.NewLine, lines);
    }

    // =======================================================================
    // Persistence (shared Utilities.JsonPersistence)
    // =======================================================================

    private void LoadHistory()
    {
        LoadOutcome<List<HistoryItem>> loaded = JsonPersistence.LoadListGuarded<HistoryItem>(
            _historyFilePath,
            options: null);

        switch (loaded.Status)
        {
            case LoadStatus.Missing:
                // First run: nothing to load.
                return;

            case LoadStatus.Loaded:
            case LoadStatus.Partial:
                // Partial data is still adopted and saves stay on, so the dropped entries survive
                // only in the copied original.
                if (loaded.Status == LoadStatus.Partial)
                {
                    _logger.LogWarning(
                        "transcription_history.json: kept {Kept} entries, dropped {Dropped} " +
                        "unreadable - original copied to {Backup}",
                        loaded.Value.Count, loaded.DroppedCount, loaded.QuarantinePath ?? "(copy failed)");
                }

                lock (_gate)
                {
                    _items = loaded.Value;
                }
                _saveGuard.Enable();
                break;

            default: // Damaged or unsafe file: never overwrite the user's data.
                // When saves are unsafe the guard blocks every later save, so changes in this
                // session stay in memory only.
                if (loaded.SavesUnsafe)
                {
                    _saveGuard.Disable(loaded.Reason ?? loaded.Status.ToString());
                    _logger.LogWarning(
                        "transcription_history.json {Status} ({Reason}) - saves are DISABLED this " +
                        "session to protect the file; copy kept at {Quarantine}",
                        loaded.Status, loaded.Reason, loaded.QuarantinePath ?? "(none)");
                }
                else
                {
                    _logger.LogWarning(
                        "transcription_history.json {Status} ({Reason}) - damaged file moved to " +
                        "{Quarantine}; history starts empty",
                        loaded.Status, loaded.Reason, loaded.QuarantinePath);
                }
                break;
        }
    }

    /// <summary>
    /// Test seam: invoked before the saver serializes each snapshot (with the
    /// snapshot's item count). Unit tests use it to hold the saver
    /// deterministically mid-write and exercise the Flush deadline. Null in
    /// production; the check is a single field read per save.
    /// </summary>
    internal Action<int>? BeforeWriteForTesting { set; get; }

    /// <summary>
    /// Waits until no save is in flight. True if drained; bounded.
    /// </summary>
    public bool Flush(TimeSpan timeout)
    {
        // Monotonic tick deadline (not DateTime.UtcNow): an NTP step or manual
        // clock change mid-drain must not blow the bound.
        long deadlineMs = timeout == Timeout.InfiniteTimeSpan
            ? long.MaxValue
            : Environment.TickCount64 + (long)Math.Max(0, timeout.TotalMilliseconds);

        lock (_gate)
        {
            // Pulsed by the saver when it finishes — once saverActive clears,
            // no save is in flight, so this can exit well before the bound.
            while (_saverActive)
            {
                // TickCount64 goes up only, so the remaining wait never grows because of a
                // wall-clock change.
                long remainingMs = deadlineMs - Environment.TickCount64;
                if (remainingMs <= 0)
                {
                    return false;
                }

                // The cast is clamped to int because Monitor.Wait takes an int; a long wait with
                // an infinite timeout just loops again.
                Monitor.Wait(_gate, (int)Math.Min(remainingMs, int.MaxValue));
            }

            return true;
        }
    }

    /// <summary>
    /// Coalescing single-writer save. Mutations always update <c>_items</c>
    /// under the lock; this persists a snapshot on the calling thread. At most
    /// one saver loop runs at a time, and it keeps re-snapshotting while
    /// mutations arrive mid-write, so a later change is never left only in
    /// memory.
    /// </summary>
    private void SaveHistory()
    {
        if (!_saveGuard.Allow(reason =>
        {
            _logger.LogWarning(
                "transcription_history.json: save REFUSED - {Reason}. History changes are kept " +
                "in memory only this session.",
                reason);
        }))
        {
            return;
        }

        lock (_gate)
        {
            // The request flag is set before the active check, so a running saver notices it and
            // writes again instead of dropping this change.
            _saveRequested = true;
            if (_saverActive)
            {
                // Another thread owns the loop and will pick up this request; this caller returns
                // without waiting for the disk write.
                return;
            }
            _saverActive = true;
        }

        bool drained = false;
        try
        {
            for (;;)
            {
                HistoryItem[] snapshot;
                lock (_gate)
                {
                    // The loop may end only when no request arrived since the last snapshot,
                    // checked under the same lock that mutators use.
                    if (!_saveRequested)
                    {
                        _saverActive = false;
                        drained = true;
                        Monitor.PulseAll(_gate);
                        return;
                    }

                    _saveRequested = false;
                    snapshot = [.. _items];
                }

                // The write runs outside the lock so mutations and readers are not blocked by disk
                // I/O.
                WriteSnapshot(snapshot);
            }
        }
        finally
        {
            // Never leave the saver marked active after an unexpected error:
            // a stale flag would make every later SaveHistory() skip saving.
            if (!drained)
            {
                lock (_gate)
                {
                    _saverActive = false;
                    Monitor.PulseAll(_gate);
                }
            }
        }
    }

    private static readonly JsonSerializerOptions s_writeOptions = new() { WriteIndented = true };

    private void WriteSnapshot(HistoryItem[] snapshot)
    {
        try
        {
            BeforeWriteForTesting?.Invoke(snapshot.Length);
            string json = JsonSerializer.Serialize(snapshot, s_writeOptions);
            JsonPersistence.SaveText(_historyFilePath, json);
        }
        catch (Exception ex)
        {
            // Write failures are logged and swallowed, so the saver loop goes on and the in-memory
            // history stays authoritative.
            _logger.LogWarning(ex, "Failed to save transcription history");
        }
    }
}
