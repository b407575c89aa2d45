using System.ComponentModel;
using Microsoft.Extensions.Logging;
using VelviRo.Core.Audio;
using VelviRo.Core.Models;

namespace VelviRo.Core.Diarization;

/// <summary>
/// Adapts <see cref="SpeakerDiarizer"/> to VelviRo's
/// <see cref="ISpeakerDiarizer"/>, binding the configured embedder and
/// pyannote overlap model from <see cref="DiarizationModelManager"/>.
/// </summary>
/// <remarks>
/// Missing model files are downloaded on first use. The loaded diarizer is
/// cached until the embedding model path changes.
/// <para>
/// Thread safety: a gate serializes model loads and diarization runs on the
/// shared instance.
/// </para>
/// </remarks>
public sealed class SpeakerDiarizerAdapter : ISpeakerDiarizer, IDisposable
{
    private readonly DiarizationModelManager _models;
    private readonly ILogger<SpeakerDiarizerAdapter>? _logger;
    private SpeakerDiarizer? _diarizer;
    private string? _loadedEmbedderPath;
    // Serializes model (re)loads and diarization runs; the wait is
    // cancellable through the job's own CancellationToken.
    private readonly SemaphoreSlim _gate = new(1, 1);

    /// <summary>Embeddings from the last Diarize call, each carrying the index
    /// of its parent segment. Empty until the first Diarize call.</summary>
    public IReadOnlyList<SpeakerEmbedding> LastEmbeddings { get; private set; } =
        Array.Empty<SpeakerEmbedding>();

    /// <summary>File name of the embedding model that produced
    /// LastEmbeddings.</summary>
    public string LastEmbedderModel { get; private set; } = string.Empty;

    /// <inheritdoc cref="ISpeakerDiarizer.WriteEmbeddingsSidecarAsync"/>
    public async Task<bool> WriteEmbeddingsSidecarAsync(string folder)
    {
        // Snapshot the property once so the whole export reads one consistent list even if a later
        // Diarize call replaces it.
        var embeddings = LastEmbeddings;
        if (embeddings.Count == 0 || string.IsNullOrEmpty(folder))
            return false;

        try
        {
            // All rows must share the first vector's length; a zero-length first vector means
            // there is nothing to export.
            int dim = embeddings[0].Vector.Length;
            if (dim <= 0) return false;

            // One flat row-major float[count × dim] buffer.
            var flat = new float[embeddings.Count * dim];
            var windows = new List<EmbeddingsSidecarManifest.Window>(embeddings.Count);
            for (int i = 0; i < embeddings.Count; i++)
            {
                var e = embeddings[i];
                // A flat buffer needs equal row lengths, so one mismatched vector aborts the whole
                // write instead of misaligning later rows.
                if (e.Vector.Length != dim)
                    return false; // ragged vectors — fail safe
                // Row i occupies flat[i*dim .. i*dim+dim); with dim 256, row 2 starts at offset
                // 512.
                Array.Copy(e.Vector, 0, flat, i * dim, dim);
                windows.Add(new EmbeddingsSidecarManifest.Window
                {
                    StartTime = e.StartTime,
                    EndTime = e.EndTime,
                    ParentIndex = e.SegmentIndex
                });
            }

            // The manifest windows line up one-to-one with the buffer rows, so their order must
            // match the embeddings list.
            return await EmbeddingsAssetExporter
                .WriteSidecarAsync(flat, windows, dim, LastEmbedderModel, folder)
                .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Any failure is logged and reported as false, so callers only learn whether the
            // sidecar exists.
            _logger?.LogWarning(ex, "embeddings sidecar not written - re-cluster will need a full pass");
            return false;
        }
    }

    /// <summary>Per-cluster centroids from the last Diarize call, keyed by
    /// cluster id.</summary>
    public IReadOnlyDictionary<int, float[]> LastClusterCentroids { get; private set; }

    /// <summary>Overlap regions from the last Diarize call when overlap
    /// detection was on (<see cref="SpeakerDiarizer.LastOverlapRegions"/>);
    /// empty otherwise.</summary>
    public IReadOnlyList<TimeRange> LastOverlapRegions { get; private set; } = Array.Empty<TimeRange>();

    /// <summary>Fixed target speaker count forwarded to
    /// <see cref="SpeakerDiarizer.FixedSpeakerCount"/>.</summary>
    public int? FixedSpeakerCount { get; set; }

    /// <summary>
    /// The model manager is required; the logger is optional and every log call is
    /// null-conditional.
    /// </summary>
    public SpeakerDiarizerAdapter(DiarizationModelManager models, ILogger<SpeakerDiarizerAdapter>? logger = null)
    {
        _models = models;
        _logger = logger;
    }

    // ---- Overlap detection (pyannote accuracy layer) ----------------------

    /// <summary>Whether to run pyannote overlapped-speech detection
    /// (<see cref="SpeakerDiarizer.OverlapDetectionEnabled"/>).</summary>
    public bool OverlapDetectionEnabled { get; set; }

    /// <summary>
    /// Diarizes the whole given audio span.
    /// </summary>
    public async Task<List<DiarizedSegment>> DiarizeAsync(
        float[] samples,
        double clusteringThreshold,
        double minSegmentDuration,
        DiarizationMethod diarizationMethod,
        IProgress<(CallTranscriptionState State, double Progress)>? progress,
        CancellationToken ct = default)
    {
        // Taken before any model check so a concurrent download, reload or idle-unload cannot swap
        // _diarizer mid-run.
        await _gate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            // Download missing models before loading them.
            if (!_models.AllModelsReady)
            {
                // Reported at 0 so the UI enters the loading state before the first download
                // progress event arrives.
                progress?.Report((CallTranscriptionState.LoadingModels, 0.0));
                _logger?.LogInformation("Diarization models missing - downloading");
                // The handler is kept in a local so the same delegate can be unsubscribed in the
                // finally block.
                PropertyChangedEventHandler modelProgressForwarder = (_, e) =>
                {
                    // The download reads as 0–50% of this state's bar.
                    if (e.PropertyName == nameof(DiarizationModelManager.DownloadProgress))
                        progress?.Report((CallTranscriptionState.LoadingModels, _models.DownloadProgress * 0.5));
                };
                // Subscribed only for this download and removed even on failure or cancellation,
                // so old progress sinks are not kept alive by the manager.
                _models.PropertyChanged += modelProgressForwarder;
                try { await _models.DownloadModelsIfNeededAsync(ct).ConfigureAwait(false); }
                finally { _models.PropertyChanged -= modelProgressForwarder; }
                // Re-reads model state after the download so the paths used below reflect the
                // files now on disk.
                _models.RefreshState();
            }

            // Reload when nothing is cached or the selected embedder changed; a changed model path
            // alone is enough to rebuild.
            if (_diarizer == null || _loadedEmbedderPath != _models.EmbeddingModelPath)
            {
                // The old instance holds ONNX sessions, so it is disposed before being replaced.
                _diarizer?.Dispose();
                // 0.5 continues where the download mapping (0 to 0.5) stops.
                progress?.Report((CallTranscriptionState.LoadingModels, 0.5));
                _diarizer = new SpeakerDiarizer(_models.VadModelPath, _models.EmbeddingModelPath);
                // The Fast embedder uses tighter embedding windows.
                if (_models.SelectedEmbeddingModel == SpeakerEmbeddingModel.Fast)
                    _diarizer.UseTightWindowsForFastEmbedder();
                // Recorded only after construction succeeds, so a failed load leaves a reload
                // pending on the next call.
                _loadedEmbedderPath = _models.EmbeddingModelPath;
            }

            // These settings are copied on every run because they can change between calls while
            // the cached diarizer is reused.
            _diarizer.FixedSpeakerCount = FixedSpeakerCount;
            _diarizer.OverlapDetectionEnabled = OverlapDetectionEnabled;
            _diarizer.PyannoteModelPath = _models.PyannoteModelPath;
            // VAD threshold and max speaker count come from the diarizer's own current values;
            // only the clustering threshold is taken from the caller.
            var diarized = await _diarizer.DiarizeAsync(
                samples,
                _diarizer.VadThreshold,
                (float)clusteringThreshold,
                _diarizer.MaxSpeakers,
                minSegmentDuration,
                diarizationMethod,
                p => progress?.Report((MapStage(p.Stage), p.Progress)),
                ct).ConfigureAwait(false);

            // Results are copied while the gate is held, so they always belong to this run.
            LastClusterCentroids = _diarizer.LastClusterCentroids;
            LastOverlapRegions = _diarizer.LastOverlapRegions;
            LastEmbeddings = _diarizer.LastEmbeddings;
            // Taken from the current selection, which matches the loaded model because the reload
            // check above ran under the same gate.
            LastEmbedderModel = _models.SelectedEmbeddingModel.FileName();
            return diarized
                .Select(s => new DiarizedSegment
                {
                    SpeakerId = s.SpeakerId,
                    StartTime = s.StartTime,
                    EndTime = s.EndTime,
                    Text = string.Empty
                })
                .ToList();
        }
        finally
        {
            // Released on every path, including cancellation and exceptions, so later jobs are not
            // blocked.
            _gate.Release();
        }
    }

    /// <summary>
    /// Disposes the cached <see cref="SpeakerDiarizer"/> when no pass holds the
    /// gate; the next DiarizeAsync reloads the models. Declines immediately
    /// when the gate is held.
    /// </summary>
    public void ReleaseCachedDiarizerIfIdle()
    {
        // A zero timeout means this call never blocks; if a job is running, the models stay
        // loaded.
        if (!_gate.Wait(0))
            return;
        try
        {
            if (_diarizer == null)
                return; // never loaded, or already released and not yet reloaded
            _diarizer.Dispose();
            _diarizer = null;
            // Cleared so the next DiarizeAsync sees a null diarizer and reloads regardless of the
            // model path.
            _loadedEmbedderPath = null;
            _logger?.LogInformation("Idle-unload: diarization models freed — next job reloads them");
        }
        finally
        {
            _gate.Release();
        }
    }

    /// <summary>
    /// Collapses the diarizer's stages into the three call states the UI shows.
    /// </summary>
    private static CallTranscriptionState MapStage(DiarizationStage stage) => stage switch
    {
        DiarizationStage.LoadingModels => CallTranscriptionState.LoadingModels,
        DiarizationStage.DetectingVoiceActivity => CallTranscriptionState.DetectingVoiceActivity,
        // All later stages report as identifying speakers.
        _ => CallTranscriptionState.IdentifyingSpeakers
    };

    /// <summary>
    /// Releases the diarizer (ONNX sessions).
    /// </summary>
    public void Dispose()
    {
        // The gate is disposed without being taken, so calling this while a pass is running is not
        // coordinated.
        _diarizer?.Dispose();
        _diarizer = null;
        _gate.Dispose();
    }
}
