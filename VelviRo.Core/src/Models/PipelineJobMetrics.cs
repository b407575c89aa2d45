/*
 * Collects counters for one transcription run under a lock, turns them into a metrics record, and
 * keeps the newest ten records in a JSON file. Pipeline code calls the tracker's Record and Set
 * methods while the job runs. Build then stamps the end time, derives the median latency and cache
 * hit rate, and hands back the record. PipelineMetricsStore.Record puts that record first and
 * rewrites the file. The store reads the file once when it is built and after that only writes it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using VelviRo.Core.Utilities;

namespace VelviRo.Core.Models;

/// <summary>Summary metrics for one completed or failed whole-file transcription job.</summary>
public sealed class PipelineJobMetrics
{
    public required Guid JobId { get; init; }
    public required DateTimeOffset StartedAt { get; init; }
    public DateTimeOffset? CompletedAt { get; set; }
    public required string ModelId { get; init; }
    public string? RecordingName { get; set; }
    /// <summary>
    /// Stays "Completed" unless SetOutcome overwrites it.
    /// </summary>
    public string Outcome { get; set; } = "Completed";
    public int VadSegmentCount { get; set; }
    public int SpeakerCount { get; set; }
    public int RetryCount { get; set; }
    public int FailureCount { get; set; }
    public double TotalDurationSeconds { get; set; }
    public double WhisperDurationSeconds { get; set; }
    public double DiarizationDurationSeconds { get; set; }
    public double PerSegmentMedianMs { get; set; }
    public double PersistentSpeakerCacheHitRate { get; set; }
    public int? PyannoteRegionCount { get; set; }
    public double? PyannoteLatencyMs { get; set; }
    public double? PyannoteMeanRegionDurationSec { get; set; }
}

public sealed class PipelineJobTracker
{
    private readonly PipelineJobMetrics _metrics;
    private int _cacheHits;
    private int _cacheLookups;
    private readonly object _lock = new();
    /// <summary>
    /// Raw per-segment latencies are kept until Build, which reduces them to a median.
    /// </summary>
    private readonly List<double> _perSegmentMs = [];

    public PipelineJobTracker(string modelId)
    {
        _metrics = new PipelineJobMetrics
        {
            JobId = Guid.NewGuid(),
            StartedAt = DateTimeOffset.UtcNow,
            ModelId = modelId
        };
    }

    public Guid JobId => _metrics.JobId;

    /// <summary>
    /// Every mutator takes the same lock. Setters overwrite the earlier value, while the retry and
    /// failure counters add one per call.
    /// </summary>
    public void SetRecordingName(string? name) { lock (_lock) { _metrics.RecordingName = name; } }
    public void RecordVadSegments(int count) { lock (_lock) { _metrics.VadSegmentCount = count; } }
    public void RecordSpeakerCount(int count) { lock (_lock) { _metrics.SpeakerCount = count; } }
    public void RecordRetry() { lock (_lock) { _metrics.RetryCount++; } }
    public void RecordFailure() { lock (_lock) { _metrics.FailureCount++; } }
    public void RecordSegmentLatency(double ms) { lock (_lock) { _perSegmentMs.Add(ms); } }
    public void RecordWhisperDuration(double seconds) { lock (_lock) { _metrics.WhisperDurationSeconds = seconds; } }
    public void RecordDiarizationDuration(double seconds) { lock (_lock) { _metrics.DiarizationDurationSeconds = seconds; } }
    /// <summary>
    /// Hits and lookups are counted separately so Build can form the ratio, for example 3 hits in 4
    /// lookups gives 0.75.
    /// </summary>
    public void RecordPersistentSpeakerCacheLookup(bool hit)
    {
        lock (_lock)
        {
            _cacheLookups++;
            if (hit) _cacheHits++;
        }
    }

    /// <summary>Raw Pyannote region-output stats for one offline run: region
    /// count, inference latency ms, and mean region duration seconds.</summary>
    public void RecordPyannoteOutcome(
        int regionCount,
        double latencyMs,
        double meanRegionDurationSec)
    {
        lock (_lock)
        {
            _metrics.PyannoteRegionCount = regionCount;
            _metrics.PyannoteLatencyMs = latencyMs;
            _metrics.PyannoteMeanRegionDurationSec = meanRegionDurationSec;
        }
    }

    public void SetOutcome(string outcome) { lock (_lock) { _metrics.Outcome = outcome; } }

    public PipelineJobMetrics Build()
    {
        lock (_lock)
        {
            _metrics.CompletedAt = DateTimeOffset.UtcNow;
            // Measured from construction to this call, so calling Build again stamps a new end
            // time and a longer duration.
            _metrics.TotalDurationSeconds = (_metrics.CompletedAt.Value - _metrics.StartedAt).TotalSeconds;
            if (_perSegmentMs.Count > 0)
            {
                var sorted = _perSegmentMs.OrderBy(x => x).ToArray();
                // With an even count this takes the upper middle value: [10, 20, 30, 40] gives
                // index 2, which is 30. With [5, 9, 12] it gives index 1, which is 9.
                _metrics.PerSegmentMedianMs = sorted[sorted.Length / 2];
            }

            // With no lookups the rate is left at 0, which avoids dividing by zero.
            if (_cacheLookups > 0)
                _metrics.PersistentSpeakerCacheHitRate = (double)_cacheHits / _cacheLookups;

            // Returns the tracker's own instance, so calls made after Build still change the
            // record that was returned.
            return _metrics;
        }
    }
}

/// <summary>
/// Local-only, capped, persisted last-N list of pipeline job metrics.
/// </summary>
public sealed class PipelineMetricsStore
{
    /// <summary>
    /// Record drops the oldest entry once an insert pushes the count past this cap.
    /// </summary>
    private const int MaxEntries = 10;
    private readonly string _path;
    private readonly object _lock = new();
    private List<PipelineJobMetrics> _entries = [];

    /// <summary>
    /// Null fields, such as missing Pyannote stats or CompletedAt, are left out of the file.
    /// </summary>
    private static readonly JsonSerializerOptions WriteOptions = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
    };

    /// <summary>
    /// Lazy builds the shared store, and reads its file, on the first access to Shared.
    /// </summary>
    private static readonly System.Lazy<PipelineMetricsStore> _shared =
        new(() => new PipelineMetricsStore());

    /// <summary>Shared process store backed by AppPaths data root.</summary>
    public static PipelineMetricsStore Shared => _shared.Value;

    public PipelineMetricsStore()
        : this(Path.Combine(AppPaths.DataRoot, "pipeline_metrics.json"))
    {
    }

    public PipelineMetricsStore(string path)
    {
        _path = path;
        // A missing file leaves the list empty.
        Load();
    }

    /// <summary>
    /// Test seam: when true, <see cref="Record"/> and <see cref="Clear"/> update
    /// in-memory entries only and never touch disk.
    /// </summary>
    public bool PersistenceDisabledForTesting { get; set; }

    public IReadOnlyList<PipelineJobMetrics> Entries
    {
        get
        {
            // Returns a snapshot list, but the metrics objects in it are the same ones the store
            // holds.
            lock (_lock) return _entries.ToList();
        }
    }

    public void Record(PipelineJobMetrics metrics)
    {
        lock (_lock)
        {
            // Newest first. Inserting an eleventh entry removes the last one, which is the oldest.
            _entries.Insert(0, metrics);
            if (_entries.Count > MaxEntries)
                _entries.RemoveAt(_entries.Count - 1);
            // Saving inside the lock keeps file writes in step with the changes to the list.
            Save();
        }
    }

    public void Clear()
    {
        lock (_lock)
        {
            _entries.Clear();
            Save();
        }
    }

    private void Load()
    {
        if (!File.Exists(_path))
            return;
        try
        {
            var json = File.ReadAllText(_path);
            _entries = JsonSerializer.Deserialize<List<PipelineJobMetrics>>(json)
                       ?? [];
        }
        catch
        {
            // An unreadable or malformed file starts the store empty, and the file stays as it is
            // until the next Record or Clear.
            _entries = [];
        }
    }

    private void Save()
    {
        if (PersistenceDisabledForTesting)
            return;
        try
        {
            var json = JsonSerializer.Serialize(_entries, WriteOptions);
            JsonPersistence.SaveText(_path, json);
        }
        catch
        {
            // Metrics are advisory; saving them never fails the caller.
        }
    }
}
