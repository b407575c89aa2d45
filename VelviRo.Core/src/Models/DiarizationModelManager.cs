using System.IO;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using VelviRo.Core.State;

namespace VelviRo.Core.Models;

public static class SpeakerEmbeddingModelExtensions
{
    /// <summary>
    /// File name of the embedding model on disk, per variant.
    /// </summary>
    public static string FileName(this SpeakerEmbeddingModel model) => model switch
    {
        SpeakerEmbeddingModel.Fast => "wespeaker_resnet34.onnx",
        SpeakerEmbeddingModel.Precise => "wespeaker_resnet293.onnx",
        _ => "wespeaker_resnet34.onnx"
    };

    /// <summary>
    /// Hosting URL per variant.
    /// </summary>
    public static string DownloadUrl(this SpeakerEmbeddingModel model) => model switch
    {
        SpeakerEmbeddingModel.Fast => "https://huggingface.co/onnx-community/wespeaker-voxceleb-resnet34-LM/resolve/main/onnx/model.onnx",
        SpeakerEmbeddingModel.Precise => "https://huggingface.co/Wespeaker/wespeaker-voxceleb-resnet293-LM/resolve/main/voxceleb_resnet293_LM.onnx",
        _ => "https://huggingface.co/onnx-community/wespeaker-voxceleb-resnet34-LM/resolve/main/onnx/model.onnx"
    };

    /// <summary>
    /// Display label for the settings picker.
    /// </summary>
    public static string DisplayName(this SpeakerEmbeddingModel model) => model switch
    {
        SpeakerEmbeddingModel.Fast => "Fast",
        SpeakerEmbeddingModel.Precise => "Precise",
        _ => "Fast"
    };

    /// <summary>
    /// Detail line under the radio button in settings.
    /// </summary>
    public static string Description(this SpeakerEmbeddingModel model) => model switch
    {
        SpeakerEmbeddingModel.Fast => "Fast (~30MB) — Good for distinct voices",
        SpeakerEmbeddingModel.Precise => "Precise (~114MB) — Better at distinguishing similar voices",
        _ => ""
    };

    /// <summary>
    /// Short size label for compact UI (Settings summary panel).
    /// </summary>
    public static string SizeDescription(this SpeakerEmbeddingModel model) => model switch
    {
        SpeakerEmbeddingModel.Fast => "~30MB",
        SpeakerEmbeddingModel.Precise => "~114MB",
        _ => ""
    };
}

/// <summary>
/// Manages diarization ONNX model downloads and paths.
/// Downloads silero VAD, the selected WeSpeaker embedding variant, and - for overlap detection
/// only - the optional pyannote segmenter from their hosting URLs on first use.
/// </summary>
public sealed partial class DiarizationModelManager : ObservableObject
{
    private readonly ILogger<DiarizationModelManager> _logger;
    private readonly HttpClient _httpClient;
    private readonly string _modelsDirectory;

    private const string VadFileName = "silero_vad.onnx";
    private const string PyannoteFileName = "pyannote_segmentation_3_0.onnx";

    private const string VadUrl = "https://huggingface.co/onnx-community/silero-vad/resolve/main/onnx/model.onnx";
    // The quantised export, not model.onnx.
    private const string PyannoteUrl = "https://huggingface.co/onnx-community/pyannote-segmentation-3.0/resolve/main/onnx/model_quantized.onnx";

    [ObservableProperty]
    private bool _isVadModelAvailable;

    [ObservableProperty]
    private bool _isEmbedderModelAvailable;

    [ObservableProperty]
    private double _downloadProgress;

    [ObservableProperty]
    private bool _isDownloading;

    [ObservableProperty]
    private string? _downloadError;

    [ObservableProperty]
    private bool _isPyannoteModelAvailable;

    [ObservableProperty]
    private double _pyannoteDownloadProgress;

    [ObservableProperty]
    private bool _isPyannoteDownloading;

    [ObservableProperty]
    private string? _pyannoteDownloadError;

    /// <summary>
    /// Pyannote is not part of this check, because overlap detection is optional.
    /// </summary>
    public bool AllModelsReady => IsVadModelAvailable && IsEmbedderModelAvailable;

    /// <summary>
    /// Currently selected embedding variant (Fast/Precise). Changing this re-points
    /// <see cref="EmbeddingModelPath"/> and <see cref="DownloadEmbedderModelAsync"/>
    /// at the new file. Stored separately from the downloaded-state properties so
    /// callers can prompt to download individual variants without clobbering AllModelsReady.
    /// Default Precise; when settings are given, their quality preset decides.
    /// </summary>
    public SpeakerEmbeddingModel SelectedEmbeddingModel { get; set; } = SpeakerEmbeddingModel.Precise;

    public DiarizationModelManager(ILogger<DiarizationModelManager> logger, HttpClient httpClient, AppSettings? settings = null)
    {
        _logger = logger;
        _httpClient = httpClient;

        if (settings != null)
        {
            // The quality preset overrides the default variant and is written back into settings,
            // so both agree on the embedder.
            SelectedEmbeddingModel = QualityPreset.EmbedderFor(settings.QualityPreset);
            settings.SpeakerEmbeddingModel = SelectedEmbeddingModel;
        }

        var localAppData = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        _modelsDirectory = Path.Combine(localAppData, "Elrirex", "DiarizationModels");
        // The folder must exist before any download opens a temp file in it.
        Directory.CreateDirectory(_modelsDirectory);

        RefreshState();
    }

    public string VadModelPath => Path.Combine(_modelsDirectory, VadFileName);

    /// <summary>
    /// Path for the currently selected embedding variant. Computed each call so it
    /// tracks SelectedEmbeddingModel changes without an explicit refresh.
    /// </summary>
    public string EmbeddingModelPath => Path.Combine(_modelsDirectory, SelectedEmbeddingModel.FileName());

    public string PyannoteModelPath => Path.Combine(_modelsDirectory, PyannoteFileName);

    public void RefreshState()
    {
        IsVadModelAvailable = File.Exists(VadModelPath);
        // This checks only the selected variant's file. After SelectedEmbeddingModel changes, the
        // value is stale until RefreshState runs again.
        IsEmbedderModelAvailable = File.Exists(EmbeddingModelPath);
        IsPyannoteModelAvailable = File.Exists(PyannoteModelPath);
    }

    /// <summary>
    /// The overlap-detection model is opt-in and separate from the quality preset. A failed
    /// download is not thrown: it is logged and kept in PyannoteDownloadError.
    /// </summary>
    public async Task DownloadPyannoteModelAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (IsPyannoteModelAvailable) return;

        IsPyannoteDownloading = true;
        PyannoteDownloadError = null;
        PyannoteDownloadProgress = 0;

        try
        {
            // Each report updates the bound property and is also passed to the caller's progress.
            var combined = new Progress<double>(p =>
            {
                PyannoteDownloadProgress = p;
                progress?.Report(p);
            });
            await DownloadFileAsync(PyannoteUrl, PyannoteModelPath, combined, ct).ConfigureAwait(false);
            // Availability comes from the file on disk, because DownloadFileAsync deletes a file
            // it rejects.
            IsPyannoteModelAvailable = File.Exists(PyannoteModelPath);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "pyannote download failed - overlap detection stays off");
            PyannoteDownloadError = ex.Message;
        }
        finally
        {
            IsPyannoteDownloading = false;
        }
    }

    public void DeletePyannoteModel()
    {
        try
        {
            // A failed delete is logged, not thrown, and the flag is then re-read from disk.
            if (File.Exists(PyannoteModelPath)) File.Delete(PyannoteModelPath);
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "could not delete the pyannote model");
        }
        IsPyannoteModelAvailable = File.Exists(PyannoteModelPath);
    }

    /// <summary>
    /// True if the named model variant has been downloaded already.
    /// </summary>
    public bool IsModelDownloaded(SpeakerEmbeddingModel model)
    {
        var path = Path.Combine(_modelsDirectory, model.FileName());
        return File.Exists(path);
    }

    public async Task DownloadVadModelAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        if (IsVadModelAvailable) return;

        _logger.LogInformation("Downloading VAD model...");
        await DownloadFileAsync(VadUrl, VadModelPath, progress, ct);
        RefreshState();
    }

    /// <summary>
    /// Download only the embedding model for <see cref="SelectedEmbeddingModel"/>.
    /// Caller is expected to have updated SelectedEmbeddingModel before invoking,
    /// so the target file path and URL match the user's intended variant.
    /// </summary>
    public async Task DownloadEmbedderModelAsync(IProgress<double>? progress = null, CancellationToken ct = default)
    {
        // The flags are re-read first, so the guard checks the selected variant's file rather
        // than a flag left from a previously selected one.
        RefreshState();
        if (IsEmbedderModelAvailable) return;

        _logger.LogInformation(
            "Downloading speaker embedding model ({Model})...",
            SelectedEmbeddingModel.DisplayName());
        await DownloadFileAsync(SelectedEmbeddingModel.DownloadUrl(), EmbeddingModelPath, progress, ct);
        RefreshState();
    }

    public async Task DownloadModelsIfNeededAsync(CancellationToken ct = default)
    {
        RefreshState();
        if (AllModelsReady) return;
        // This blocks only overlapping calls to this method. The single-model download methods do
        // not set IsDownloading.
        if (IsDownloading) return;

        IsDownloading = true;
        DownloadProgress = 0;
        DownloadError = null;

        try
        {
            // Silero VAD
            if (!IsVadModelAvailable)
            {
                // VAD takes the first 10% of the combined bar and the embedder the rest. For
                // example, embedder progress 0.5 shows as 0.1 + 0.45 = 0.55.
                var vadProgress = new Progress<double>(p => DownloadProgress = p * 0.1);
                await DownloadFileAsync(VadUrl, VadModelPath, vadProgress, ct);
            }

            // This is set even when VAD was already present, so the bar does not stay at 0 in that
            // case.
            DownloadProgress = 0.1;

            // Selected WeSpeaker embedding (~30MB for Fast, ~114MB for Precise)
            if (!IsEmbedderModelAvailable)
            {
                var embedProgress = new Progress<double>(p => DownloadProgress = 0.1 + p * 0.9);
                await DownloadFileAsync(
                    SelectedEmbeddingModel.DownloadUrl(),
                    EmbeddingModelPath,
                    embedProgress,
                    ct);
            }

            DownloadProgress = 1.0;
            _logger.LogInformation("All diarization models ready");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to download diarization models");
            DownloadError = ex.Message;
            // Unlike the pyannote download, a failure here is recorded and then rethrown.
            // RefreshState in finally still records any file that did arrive.
            throw;
        }
        finally
        {
            IsDownloading = false;
            RefreshState();
        }
    }

    public void DeleteModels()
    {
        if (File.Exists(VadModelPath)) File.Delete(VadModelPath);

        // Wipe both variants so the user can re-pick a different one without
        // a stale leftover file tripping IsModelDownloaded.
        foreach (var variant in Enum.GetValues<SpeakerEmbeddingModel>())
        {
            var path = Path.Combine(_modelsDirectory, variant.FileName());
            if (File.Exists(path)) File.Delete(path);
        }

        RefreshState();
    }

    private async Task DownloadFileAsync(string url, string destination, IProgress<double>? progress, CancellationToken ct)
    {
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead, ct);
        response.EnsureSuccessStatusCode();

        // A missing Content-Length gives -1, and then progress is never reported for this file.
        var totalBytes = response.Content.Headers.ContentLength ?? -1;
        // The data is written to a .tmp file first, so the destination never holds a partial file
        // that File.Exists in RefreshState would count as downloaded.
        var tempPath = destination + ".tmp";

        try
        {
            await using (var contentStream = await response.Content.ReadAsStreamAsync(ct))
            await using (var fileStream = new FileStream(tempPath, FileMode.Create, FileAccess.Write, FileShare.None, 81920, true))
            {
                var buffer = new byte[81920];
                long totalRead = 0;
                double lastReportedProgress = -1;
                int bytesRead;

                while ((bytesRead = await contentStream.ReadAsync(buffer.AsMemory(), ct)) > 0)
                {
                    await fileStream.WriteAsync(buffer.AsMemory(0, bytesRead), ct);
                    totalRead += bytesRead;

                    if (totalBytes > 0 && progress != null)
                    {
                        var current = (double)totalRead / totalBytes;
                        // Reports are throttled to steps of at least 1%, but the last one at 100%
                        // always goes out.
                        if (current - lastReportedProgress >= 0.01 || current >= 1.0)
                        {
                            progress.Report(current);
                            lastReportedProgress = current;
                        }
                    }
                }
            }
        }
        catch
        {
            // On any failure, including cancellation, the partial temp file is removed before the
            // exception goes on.
            if (File.Exists(tempPath)) File.Delete(tempPath);
            throw;
        }

        // File.Move without overwrite fails if the target exists, so an old file is deleted first.
        if (File.Exists(destination)) File.Delete(destination);
        File.Move(tempPath, destination);

        var fileInfo = new FileInfo(destination);
        _logger.LogInformation("Downloaded {File} ({Size} bytes)", Path.GetFileName(destination), fileInfo.Length);

        // Validate downloaded file is not empty or corrupted
        if (fileInfo.Length < 1000)
        {
            File.Delete(destination);
            throw new InvalidOperationException($"Downloaded file too small ({fileInfo.Length} bytes), likely corrupted");
        }
    }
}
