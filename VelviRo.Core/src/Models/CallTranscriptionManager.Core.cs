/*
 * The manager's own state: the observable job status and settings, the results list with its
 * load task and background writer, the pipeline slot, the job's cancellation and phase marks, and
 * the small helpers the job, import-folder and voiceprint parts share.
 */
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using VelviRo.Core.Utilities;

namespace VelviRo.Core.Models;

public sealed partial class CallTranscriptionManager : ObservableObject
{
    /// <summary>The name the local user's voiceprint is shown under until it is given a real one.</summary>
    public const string LocalSpeakerLabel = "Me";

    /// <summary>Below this much detected speech the thin-transcript check does not judge.</summary>
    internal const double MinSpeechSecondsForDensity = 30.0;

    /// <summary>A cluster with less speech than this is not enrolled as a cross-recording voiceprint.</summary>
    internal const double MinEnrolmentSeconds = 15.0;

    /// <summary>The cosine similarity from which a cluster is taken to be a stored voiceprint.</summary>
    internal const double VoiceprintMatchThreshold = 0.65;

    private readonly ILogger _logger;
    private readonly ModelManager _modelManager;
    private readonly TranscriptionHistory _transcriptionHistory;
    private readonly AppSettings? _appSettings;
    private readonly string? _recordingsRootOverride;
    private readonly string _resultsFilePath;
    private readonly PipelineJobGate _pipeline = new();
    private readonly SaveGuard _saveGuard = new();
    private readonly Task _loaded;

    private readonly object _resultsWriteLock = new();
    private readonly object _resultsSnapshotGate = new();
    private readonly object _resultsWriterGate = new();
    private readonly object _importFolderLock = new();
    private readonly List<(long Generation, TaskCompletionSource<bool> Waiter)> _resultsWaiters = new();
    private long _resultsSerializedGeneration;
    private long _handedResultsGeneration;
    private long _writtenResultsGeneration;
    private ResultsSnapshot? _pendingResults;
    private ResultsSnapshot? _unwrittenResults;
    private bool _resultsWriterActive;
    private bool _resultsWriteInBackground = true;

    private double _highWaterProgress;
    private double _lastPublishedProgress;
    private CallTranscriptionState? _jobEndedAs;
    private PhaseMarks _phases = new();

    [ObservableProperty]
    private CallTranscriptionState _state;

    /// <summary>The running job's whole fraction, 0 to 1; it never moves back within a job.</summary>
    [ObservableProperty]
    private double _progress;

    [ObservableProperty]
    private string? _currentFileName;

    [ObservableProperty]
    private string? _errorMessage;

    /// <summary>The last job that finished without speech, for the Library to say so.</summary>
    [ObservableProperty]
    private NoSpeechOutcome? _lastNoSpeech;

    [ObservableProperty]
    private double _clusteringThreshold = 0.7;

    [ObservableProperty]
    private double _minSegmentDuration = 0.5;

    [ObservableProperty]
    private DiarizationMethod _diarizationMethodSetting = DiarizationMethod.Vbx;

    [ObservableProperty]
    private bool _trackSpeakersAcrossRecordings = true;

    /// <param name="resultsFilePath">Where the results list lives; call_transcriptions.json under the data folder by default.</param>
    /// <param name="speakerStore">The voiceprint store; without one no speaker is matched across recordings.</param>
    /// <param name="recordingsRootOverride">A recordings root used as it is, instead of the configured one.</param>
    public CallTranscriptionManager(
        ModelManager modelManager,
        TranscriptionHistory transcriptionHistory,
        ILogger<CallTranscriptionManager>? logger = null,
        AppSettings? appSettings = null,
        PersistentSpeakerStore? speakerStore = null,
        string? resultsFilePath = null,
        string? recordingsRootOverride = null)
    {
        _modelManager = modelManager;
        _transcriptionHistory = transcriptionHistory;
        _logger = logger ?? (ILogger)NullLogger.Instance;
        _appSettings = appSettings;
        SpeakerStore = speakerStore;
        _recordingsRootOverride = recordingsRootOverride;
        _resultsFilePath = resultsFilePath ?? Path.Combine(AppPaths.DataRoot, "call_transcriptions.json");
        _loaded = Task.Run(LoadResults);
    }

    private List<CallTranscriptionItem> _results = new();

    /// <summary>Every transcribed or listed recording, newest first, read once the saved list has loaded. Replaced, never changed in place.</summary>
    public List<CallTranscriptionItem> Results
    {
        get { EnsureLoaded(); return _results; }
        private set => _results = value;
    }

    /// <summary>The languages the user picked for calls; empty leaves the model's own setting.</summary>
    public List<string> CallLanguages { get; } = new();

    public PersistentSpeakerStore? SpeakerStore { get; }

    private string EffectiveModelId => _modelManager.SelectedModelId;

    private void EnsureLoaded() => _loaded.GetAwaiter().GetResult();

    private Task<bool> AcquirePipelineAsync(PipelineJobTicket job, CancellationToken ct) => _pipeline.AcquireAsync(job, ct);

    /// <summary>Starts the exit of the job holding the pipeline; EndJob finishes it exactly once.</summary>
    private StrongBox<bool> BeginPipelineExit() => new(false);

    private void EndJob(StrongBox<bool> exited)
    {
        if (exited.Value) return;
        exited.Value = true;
        _pipeline.Release();
    }

    /// <summary>The job's own cancellation source, cancelled with <paramref name="ct"/>.</summary>
    private static CancellationTokenSource BeginJobCancellation(CancellationToken ct) => CancellationTokenSource.CreateLinkedTokenSource(ct);

    /// <summary>The phase marks of one job: once closed, its progress reports are ignored.</summary>
    private sealed class PhaseMarks
    {
        public volatile bool Closed;
    }

    private PhaseMarks OpenPhases()
    {
        _phases.Closed = true;
        return _phases = new PhaseMarks();
    }

    private void ClosePhases() => _phases.Closed = true;

    private IProgress<T> PhaseProgress<T>(PhaseMarks phases, Action<T> report) =>
        new InlineProgress<T>(value => { if (!phases.Closed) report(value); }, _logger);

    /// <summary>
    /// Moves the status to <paramref name="state"/> at <paramref name="fraction"/> of that phase. The whole
    /// fraction only rises, and is published once it moved by half a percent or reached the end.
    /// </summary>
    private void ReportPhase(CallTranscriptionState state, double fraction)
    {
        if (State != CallTranscriptionState.Cancelling) State = state;
        double whole = UnifiedProgress.Compute(state, fraction, CallTranscriptionStateExtensions.ProgressAtCancel);
        _highWaterProgress = Math.Max(_highWaterProgress, whole);
        if (_highWaterProgress - _lastPublishedProgress >= 0.005 || (_highWaterProgress >= 1 && _lastPublishedProgress < 1))
        {
            _lastPublishedProgress = _highWaterProgress;
            Progress = _highWaterProgress;
        }
    }

    /// <summary>Puts the item in the results: in place of <paramref name="replaceItemId"/>, else first, dropping a bare listing of the same file.</summary>
    private void CommitItem(CallTranscriptionItem item, Guid? replaceItemId)
    {
        EnsureLoaded();
        lock (_resultsWriteLock)
        {
            var list = Results.Where(r => !(r.Segments.Count == 0 && r.Id != replaceItemId
                && string.Equals(r.SourceFilePath, item.SourceFilePath, StringComparison.OrdinalIgnoreCase))).ToList();
            int at = replaceItemId is { } id ? list.FindIndex(r => r.Id == id) : -1;
            if (at >= 0)
            {
                item.Id = list[at].Id;
                list[at] = item;
            }
            else list.Insert(0, item);
            Results = list;
        }
    }

    /// <summary>
    /// Lists a recording that has no entry yet, without a transcript, so it is not lost; the reason is logged.
    /// </summary>
    private async Task ListRecordingIfUnlistedAsync(string filePath, string reason)
    {
        await _loaded.ConfigureAwait(false);
        lock (_resultsWriteLock)
        {
            if (Results.Any(r => string.Equals(r.SourceFilePath, filePath, StringComparison.OrdinalIgnoreCase))) return;
            Results = Results.Prepend(new CallTranscriptionItem
            {
                FileName = Path.GetFileName(filePath), SourceFilePath = filePath, Timestamp = DateTime.UtcNow,
            }).ToList();
        }
        _logger.LogInformation("{FileName} listed without a transcript: {Reason}", Path.GetFileName(filePath), reason);
        await SaveResultsAsync().ConfigureAwait(false);
    }

    /// <summary>Whether two voiceprint names are the same name: trimmed, case ignored.</summary>
    internal static bool IsSameVoiceprintName(string? a, string? b) =>
        string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>Whether the voiceprint is the local user's.</summary>
    public static bool IsLocalUserVoiceprint(PersistentSpeaker? voiceprint) => voiceprint is { IsLocalUser: true };

    /// <summary>The item's speaker ids in the order they first speak.</summary>
    private static List<int> SpeakerIdsInOrder(CallTranscriptionItem item) =>
        item.Segments.OrderBy(s => s.StartTime).Select(s => s.SpeakerId).Distinct().ToList();

    private static DateTimeOffset LocalTime(DateTime utc) =>
        new DateTimeOffset(DateTime.SpecifyKind(utc, DateTimeKind.Utc)).ToLocalTime();

    /// <summary>
    /// The recording time a library file's folder name carries (the names RecordingNameFormatter
    /// generates, in local time), as UTC.
    /// </summary>
    private static DateTime? RecordedAtFromPath(string filePath) =>
        RecordingNameFormatter.TryParseFolderDate(Path.GetFileName(Path.GetDirectoryName(filePath)) ?? string.Empty)
            ?.ToUniversalTime();

    /// <summary>Seconds of diarized speech per cluster.</summary>
    private static Dictionary<int, double> SecondsByCluster(IEnumerable<DiarizedSegment> diarized) =>
        diarized.GroupBy(d => d.SpeakerId).ToDictionary(g => g.Key, g => g.Sum(d => d.EndTime - d.StartTime));

    /// <summary>Why a cluster is not enrolled as a voiceprint, if it is not.</summary>
    private enum EnrolmentSkip { None, NoLines, TooShort }

    private static EnrolmentSkip EnrolmentSkipFor(int cluster, IReadOnlyDictionary<int, double> secondsByCluster, IReadOnlySet<int> withLines) =>
        !withLines.Contains(cluster) ? EnrolmentSkip.NoLines
        : secondsByCluster.GetValueOrDefault(cluster) < MinEnrolmentSeconds ? EnrolmentSkip.TooShort
        : EnrolmentSkip.None;

    /// <summary>
    /// The stored voiceprint of each cluster that is enrolled: a cluster already confirmed or linked keeps its
    /// voiceprint, another takes the closest stored one at <see cref="VoiceprintMatchThreshold"/> or above (each
    /// voiceprint once), and the rest are stored as new unnamed voiceprints. Every matched print learns the centroid.
    /// </summary>
    private Dictionary<int, Guid> ResolvePersistentSpeakerIds(
        IReadOnlyDictionary<int, float[]> centroids,
        IReadOnlyDictionary<int, Guid>? confirmed,
        IReadOnlyDictionary<int, Guid>? previous,
        string recordingTitle,
        PersistentSpeakerStore store,
        IReadOnlyDictionary<int, double> secondsByCluster,
        IReadOnlySet<int> withLines)
    {
        var result = new Dictionary<int, Guid>();
        var taken = new HashSet<Guid>();
        foreach (var (cluster, centroid) in centroids.OrderByDescending(c => secondsByCluster.GetValueOrDefault(c.Key)))
        {
            if (EnrolmentSkipFor(cluster, secondsByCluster, withLines) != EnrolmentSkip.None) continue;
            Guid? id = confirmed?.GetValueOrDefault(cluster) ?? previous?.GetValueOrDefault(cluster);
            if (id is null || id == Guid.Empty)
            {
                var best = store.Speakers
                    .Where(s => !taken.Contains(s.Id))
                    .Select(s => (s.Id, Score: CosineSimilarity(centroid, s.Embedding) ?? -1f))
                    .OrderByDescending(s => s.Score)
                    .FirstOrDefault();
                id = best.Score >= VoiceprintMatchThreshold ? best.Id : null;
            }
            if (id is { } known && store.Speakers.Any(s => s.Id == known)) store.Aggregate(known, centroid);
            else id = store.CreateNamed(string.Empty, centroid);
            taken.Add(id.Value);
            result[cluster] = id.Value;
            _logger.LogDebug("Voiceprints: cluster {Cluster} of {Title} -> {Id}", cluster, recordingTitle, id);
        }
        return result;
    }

    /// <summary>Points every segment and confirmation that names one of <paramref name="from"/> at <paramref name="to"/>, and saves.</summary>
    private void RemapPersistentSpeakers(Guid[] from, Guid to)
    {
        EnsureLoaded();
        var moved = from.ToHashSet();
        lock (_resultsWriteLock)
            foreach (var item in Results)
            {
                foreach (var segment in item.Segments)
                    if (segment.PersistentSpeakerId is { } pid && moved.Contains(pid)) segment.PersistentSpeakerId = to;
                foreach (var map in new[] { item.ConfirmedClusters, item.SoftSuggestedClusters, item.RecognisedLocalClusters, item.AutomaticMeClusters })
                    if (map is not null)
                        foreach (var key in map.Where(kv => moved.Contains(kv.Value)).Select(kv => kv.Key).ToList())
                            map[key] = to;
            }
        SaveResults();
    }

    /// <summary>The speaker's shown name: its linked voiceprint's real name, else the profile's own.</summary>
    private static string ShownName(CallTranscriptionItem item, SpeakerProfile speaker, IReadOnlyList<PersistentSpeaker> voiceprints)
    {
        var pid = ConfirmedSpeakerId(item, speaker.Id);
        var voiceprint = pid is { } id ? voiceprints.FirstOrDefault(v => v.Id == id) : null;
        return voiceprint is not null && PersistentSpeakerStore.HasRealName(voiceprint.DisplayName) ? voiceprint.DisplayName : speaker.Name;
    }

    /// <summary>The recording folder's transcript.txt: one "[mm:ss] Name: text" line a segment.</summary>
    private static string FolderTranscriptText(CallTranscriptionItem item, IReadOnlyList<PersistentSpeaker> voiceprints, bool originalLanguage)
    {
        var names = item.Speakers.ToDictionary(s => s.Id, s => ShownName(item, s, voiceprints));
        var text = new StringBuilder();
        foreach (var segment in item.Segments.OrderBy(s => s.StartTime))
        {
            var at = TimeSpan.FromSeconds(segment.StartTime);
            var words = originalLanguage ? segment.Text : segment.TranslatedText ?? segment.Text;
            text.Append(CultureInfo.InvariantCulture, $"[{(int)at.TotalMinutes:00}:{at.Seconds:00}] ")
                .Append(names.GetValueOrDefault(segment.SpeakerId, $"Speaker {segment.SpeakerId + 1}"))
                .Append(": ").AppendLine(words.Trim());
        }
        return text.ToString();
    }

    /// <summary>The recording folder's transcript.json: its segments and speakers.</summary>
    private static string FolderTranscriptJson(CallTranscriptionItem item, bool originalLanguage)
    {
        var file = new FolderTranscriptFile
        {
            Segments = item.Segments.OrderBy(s => s.StartTime).Select(s => new FolderTranscriptSegment
            {
                StartTime = s.StartTime,
                EndTime = s.EndTime,
                Text = originalLanguage ? s.Text : s.TranslatedText ?? s.Text,
                SpeakerId = s.SpeakerId,
                TranslatedText = originalLanguage ? s.TranslatedText : null,
                Id = s.Id,
                PersistentSpeakerId = s.PersistentSpeakerId,
            }).ToList(),
            Speakers = item.Speakers.Select(p =>
            {
                var own = item.Segments.Where(s => s.SpeakerId == p.Id).OrderByDescending(s => s.EndTime - s.StartTime).FirstOrDefault();
                return new FolderTranscriptSpeaker
                {
                    Id = p.Id,
                    Name = p.Name,
                    Color = p.Color,
                    SampleStartTime = own?.StartTime ?? 0,
                    SampleEndTime = own?.EndTime ?? 0,
                };
            }).ToList(),
        };
        return JsonSerializer.Serialize(file, s_folderTranscriptJsonOptions);
    }

    /// <summary>Refreshes a folder's speaker artifacts from the transcripts that already link to it.</summary>
    private Task RefreshLinkedVoiceCacheAsync(RecordingFolder folder)
    {
        CallTranscriptionItem[] linked;
        lock (_resultsWriteLock)
            linked = Results.Where(r => string.Equals(r.RecordingFolderPath, folder.Path, StringComparison.OrdinalIgnoreCase)).ToArray();
        foreach (var item in linked) RefreshImportFolder(item);
        return Task.CompletedTask;
    }
}
