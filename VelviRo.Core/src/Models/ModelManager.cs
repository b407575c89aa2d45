/*
 * Keeps the app's catalogue of speech-to-text models and their per-model transcription settings,
 * both rooted in one data directory. The constructor loads model_settings.json into ModelSettings,
 * then builds AvailableModels from the static BuiltInModels list, the download state it finds on
 * disk, and any extra .bin files in the Models folder. Deleting or importing a model changes the
 * disk and then rebuilds the list. Settings edits are written back through SaveSettings, which a
 * shared SaveGuard can block once a load has gone wrong. ModelSettings turns itself into
 * TranscriptionOptions, and ModelSettingsMigration copies legacy global values onto one model's
 * settings once.
 */
using System;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using VelviRo.Core.State;
using VelviRo.Core.Transcription;
using VelviRo.Core.Utilities;

namespace VelviRo.Core.Models;

/// <summary>
/// Manages local AI models (Whisper .bin files + Parakeet directory models).
/// </summary>
public sealed partial class ModelManager : ObservableObject
{
    private readonly ILogger<ModelManager> _logger;
    /// <summary>
    /// Folder that holds model files and model subfolders; every probe, import and extra-file scan
    /// is relative to it.
    /// </summary>
    private readonly string _modelsDirectory;
    private readonly string _settingsFilePath;
    /// <summary>
    /// Optional; when it is null, SelectedModelId falls back to ggml-base, and nothing else in this
    /// class reads it.
    /// </summary>
    private readonly AppSettings? _appSettings;

    /// <summary>Read from AppSettings — always current, no sync lag.</summary>
    public string SelectedModelId => _appSettings?.SelectedModelId ?? "ggml-base";

    /// <summary>
    /// The source generator turns this into AvailableModels with change notification; RefreshModels
    /// assigns a whole new list each time, so listeners see a new reference rather than in-place
    /// edits.
    /// </summary>
    [ObservableProperty]
    private List<ModelInfo> _availableModels = new();

    /// <summary>
    /// Maps model id to settings and is loaded from and saved to model_settings.json as a whole;
    /// UpdateSettings and DeleteModel change entries in place.
    /// </summary>
    [ObservableProperty]
    private Dictionary<string, ModelSettings> _modelSettings = new();

    /// <summary>
    /// Shared by LoadSettings and SaveSettings: a load that cannot be sure it read the whole file
    /// disables it, and every later save asks it first.
    /// </summary>
    private readonly SaveGuard _saveGuard = new();

    public ModelManager(ILogger<ModelManager> logger, AppSettings? appSettings = null, string? dataDirectoryOverride = null)
    {
        _logger = logger;
        _appSettings = appSettings;

        // An override replaces the whole base folder, so both the Models subfolder and the
        // settings file move under it.
        var dataDir = dataDirectoryOverride ?? Path.Combine(
            System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
            "Elrirex");
        _modelsDirectory = Path.Combine(dataDir, "Models");
        _settingsFilePath = Path.Combine(dataDir, "model_settings.json");

        // Creates the folder and any missing parents, and does nothing if it already exists, so
        // the scans below and later imports have a target.
        Directory.CreateDirectory(_modelsDirectory);

        // Settings are loaded before the list is built; RefreshModels does not read them, but the
        // log line below needs the list to exist.
        LoadSettings();
        RefreshModels();
        _logger.LogInformation("ModelManager initialized, {Count} models available", AvailableModels.Count);
    }

    /// <summary>
    /// Known Whisper models from ggerganov/whisper.cpp.
    /// </summary>
    public static IReadOnlyList<ModelInfo> BuiltInModels { get; } = new[]
    {
        new ModelInfo { Id = "ggml-tiny", Name = "Tiny", Description = "75MB", Type = ModelType.WhisperGgml, SizeBytes = 78_643_200, DownloadUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-tiny.bin", FileName = "ggml-tiny.bin", IsBuiltIn = true },
        new ModelInfo { Id = "ggml-base", Name = "Base", Description = "142MB", Type = ModelType.WhisperGgml, SizeBytes = 148_897_792, DownloadUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-base.bin", FileName = "ggml-base.bin", IsBuiltIn = true },
        new ModelInfo { Id = "ggml-small", Name = "Small", Description = "466MB", Type = ModelType.WhisperGgml, SizeBytes = 488_636_416, DownloadUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-small.bin", FileName = "ggml-small.bin", IsBuiltIn = true },
        new ModelInfo { Id = "ggml-medium", Name = "Medium", Description = "1.5GB", Type = ModelType.WhisperGgml, SizeBytes = 1_610_612_736, DownloadUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-medium.bin", FileName = "ggml-medium.bin", IsBuiltIn = true },
        new ModelInfo { Id = "ggml-large-v3-turbo-q5_0", Name = "Large V3 Turbo Q5", Description = "547MB", Type = ModelType.WhisperGgml, SizeBytes = 574_041_195, DownloadUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3-turbo-q5_0.bin", FileName = "ggml-large-v3-turbo-q5_0.bin", IsBuiltIn = true },
        new ModelInfo { Id = "ggml-large-v3-turbo-q8_0", Name = "Large V3 Turbo Q8", Description = "834MB", Type = ModelType.WhisperGgml, SizeBytes = 874_188_075, DownloadUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3-turbo-q8_0.bin", FileName = "ggml-large-v3-turbo-q8_0.bin", IsBuiltIn = true },
        new ModelInfo { Id = "ggml-large-v3-q5_0", Name = "Large V3 Q5", Description = "1.0GB", Type = ModelType.WhisperGgml, SizeBytes = 1_081_140_203, DownloadUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3-q5_0.bin", FileName = "ggml-large-v3-q5_0.bin", IsBuiltIn = true },
        new ModelInfo { Id = "ggml-large-v3", Name = "Large V3", Description = "3GB", Type = ModelType.WhisperGgml, SizeBytes = 3_221_225_472, DownloadUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3.bin", FileName = "ggml-large-v3.bin", IsBuiltIn = true },
        new ModelInfo { Id = "ggml-large-v3-turbo", Name = "Large V3 Turbo", Description = "1.6GB", Type = ModelType.WhisperGgml, SizeBytes = 1_624_555_275, DownloadUrl = "https://huggingface.co/ggerganov/whisper.cpp/resolve/main/ggml-large-v3-turbo.bin", FileName = "ggml-large-v3-turbo.bin", IsBuiltIn = true },
    };

    /// <summary>
    /// Refresh the list of available models — built-in + discovered on disk.
    /// </summary>
    public void RefreshModels()
    {
        var models = new List<ModelInfo>();

        // Add built-in Whisper models with download state
        foreach (var m in BuiltInModels)
        {
            // Each refresh copies the static entry, so IsDownloaded and LocalPath are set on the
            // copy and BuiltInModels itself never records disk state.
            var model = new ModelInfo
            {
                Id = m.Id,
                Name = m.Name,
                Description = m.Description,
                Type = m.Type,
                SizeBytes = m.SizeBytes,
                DownloadUrl = m.DownloadUrl,
                FileName = m.FileName,
                IsBuiltIn = true,
            };

            switch (model.Type)
            {
                // A Whisper model is a single file directly in the models folder, found by its
                // FileName; LocalPath points at that file.
                case ModelType.WhisperGgml:
                    var binPath = Path.Combine(_modelsDirectory, model.FileName);
                    model.IsDownloaded = File.Exists(binPath);
                    if (model.IsDownloaded)
                        model.LocalPath = binPath;
                    break;

                // Folder-based types live in a subfolder named after the model Id and count as
                // downloaded only when every required file is present; for ParakeetCTC, LocalPath
                // is the model file inside that folder, which DeleteModel uses to find the folder.
                case ModelType.ParakeetCTC:
                    var ctcDir = Path.Combine(_modelsDirectory, model.Id);
                    var ctcModel = Path.Combine(ctcDir, model.FileName);
                    var tokens = Path.Combine(ctcDir, "tokens.txt");
                    model.IsDownloaded = File.Exists(ctcModel) && File.Exists(tokens);
                    if (model.IsDownloaded)
                        model.LocalPath = ctcModel;
                    break;

                // Counts as downloaded only when all four listed files exist; LocalPath is then
                // FileName joined to the model folder.
                case ModelType.ParakeetTDT:
                    var tdtDir = Path.Combine(_modelsDirectory, model.Id);
                    string[] tdtFiles = ["encoder.int8.onnx", "decoder.int8.onnx", "joiner.int8.onnx", "tokens.txt"];
                    model.IsDownloaded = tdtFiles.All(f => File.Exists(Path.Combine(tdtDir, f)));
                    if (model.IsDownloaded)
                        model.LocalPath = Path.Combine(tdtDir, model.FileName);
                    break;

                // For QwenASR and Voxtral, LocalPath is the folder itself rather than a file,
                // which is why DeleteModel deletes LocalPath directly for these types.
                case ModelType.QwenASR:
                    var qwenDir = Path.Combine(_modelsDirectory, model.Id);
                    var hasConfig = File.Exists(Path.Combine(qwenDir, "config.json"));
                    var hasVocab = File.Exists(Path.Combine(qwenDir, "vocab.json"));
                    var hasWeights = File.Exists(Path.Combine(qwenDir, model.FileName));
                    model.IsDownloaded = hasConfig && hasVocab && hasWeights;
                    if (model.IsDownloaded)
                        model.LocalPath = qwenDir;
                    break;

                case ModelType.Voxtral:
                    var voxtralDir = Path.Combine(_modelsDirectory, model.Id);
                    var hasVoxWeights = File.Exists(Path.Combine(voxtralDir, "consolidated.safetensors"));
                    var hasVoxTok = File.Exists(Path.Combine(voxtralDir, "tekken.json"));
                    var hasVoxParams = File.Exists(Path.Combine(voxtralDir, "params.json"));
                    model.IsDownloaded = hasVoxWeights && hasVoxTok && hasVoxParams;
                    if (model.IsDownloaded)
                        model.LocalPath = voxtralDir;
                    break;

                // Needs both the quantized model and the vocab; as with the Parakeet types,
                // LocalPath is a path inside the folder, so deletion removes its parent folder.
                case ModelType.MMS:
                    var mmsDir = Path.Combine(_modelsDirectory, model.Id);
                    var mmsModel = Path.Combine(mmsDir, "model_quantized.onnx");
                    var mmsVocab = Path.Combine(mmsDir, "vocab.json");
                    model.IsDownloaded = File.Exists(mmsModel) && File.Exists(mmsVocab);
                    if (model.IsDownloaded)
                        model.LocalPath = Path.Combine(mmsDir, model.FileName);
                    break;
            }

            models.Add(model);
        }

        // Discover orphaned .bin files in Models/ that don't match any built-in
        if (Directory.Exists(_modelsDirectory))
        {
            // Case-insensitive set of built-in Whisper file names; a .bin whose name matches one
            // in any letter case belongs to that built-in entry and is not listed a second time.
            var builtInFileNames = BuiltInModels
                .Where(m => m.Type == ModelType.WhisperGgml)
                .Select(m => m.FileName)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Only the top level of the folder is scanned, so .bin files inside model subfolders
            // are never picked up as extras.
            foreach (var file in Directory.EnumerateFiles(_modelsDirectory, "*.bin"))
            {
                var fileName = Path.GetFileName(file);
                if (builtInFileNames.Contains(fileName))
                    continue;

                var fi = new FileInfo(file);
                var name = Path.GetFileNameWithoutExtension(file);
                // Extra files use the full file name, extension included, as Id (for example
                // custom.bin), unlike built-in Ids, which omit .bin; GetModelPath and settings
                // lookups need that exact string.
                models.Add(new ModelInfo
                {
                    Id = fileName,
                    Name = name,
                    Description = FormatFileSize(fi.Length),
                    Type = ModelType.WhisperGgml,
                    SizeBytes = fi.Length,
                    FileName = fileName,
                    IsBuiltIn = false,
                    IsDownloaded = true,
                    LocalPath = file,
                });
            }
        }

        // Assigning the property raises one change notification for the whole rebuilt list.
        AvailableModels = models;
    }

    /// <summary>
    /// Get the local file path for a model by ID.
    /// </summary>
    public string? GetModelPath(string modelId)
    {
        // Ids compare by exact, case-sensitive equality; the result is null for an unknown id and
        // also for a known model not yet downloaded, because RefreshModels sets LocalPath only
        // once the model's files are found.
        var model = AvailableModels.FirstOrDefault(m => m.Id == modelId);
        return model?.LocalPath;
    }

    /// <summary>
    /// Delete a downloaded model from disk.
    /// </summary>
    public void DeleteModel(ModelInfo model)
    {
        // A model without LocalPath has no files to remove; returning here also leaves its
        // settings entry in place.
        if (model.LocalPath == null) return;

        switch (model.Type)
        {
            case ModelType.WhisperGgml:
                if (File.Exists(model.LocalPath))
                    File.Delete(model.LocalPath);
                break;

            case ModelType.ParakeetCTC:
            case ModelType.ParakeetTDT:
            case ModelType.MMS:
                // For these types LocalPath is a file inside the model's folder, so the parent
                // folder is removed together with everything in it.
                var dir = Path.GetDirectoryName(model.LocalPath);
                if (dir != null && Directory.Exists(dir))
                    Directory.Delete(dir, recursive: true);
                break;

            case ModelType.QwenASR:
            case ModelType.Voxtral:
                if (Directory.Exists(model.LocalPath))
                    Directory.Delete(model.LocalPath, recursive: true);
                break;
        }

        // The settings entry goes with the files, and Remove on a missing key just returns false.
        // The save is attempted even if nothing changed, and the refresh rebuilds the list so the
        // model shows as not downloaded.
        ModelSettings.Remove(model.Id);
        SaveSettings();
        RefreshModels();
    }

    /// <summary>
    /// Import a model from a local path (for local speech-to-text without external download).
    /// </summary>
    public void ImportModel(string sourcePath)
    {
        // The destination keeps only the source file name, so importing a file whose name matches
        // an existing one, a built-in Whisper file included, replaces it.
        var fileName = Path.GetFileName(sourcePath);
        var destPath = Path.Combine(_modelsDirectory, fileName);
        // A file that already lives in the models directory is its own destination: it is kept,
        // not deleted before a copy onto itself.
        if (!string.Equals(Path.GetFullPath(sourcePath), Path.GetFullPath(destPath), StringComparison.OrdinalIgnoreCase))
        {
            // The old file is deleted first because File.Copy without the overwrite flag throws
            // when the destination already exists.
            if (File.Exists(destPath))
                File.Delete(destPath);
            File.Copy(sourcePath, destPath);
        }
        // The refresh finds only .bin files at the top of the models folder, so other imported
        // files do not appear in AvailableModels.
        RefreshModels();
    }

    /// <summary>
    /// Get settings for a specific model, or defaults.
    /// </summary>
    public ModelSettings GetSettings(string modelId)
    {
        // A stored entry is returned by reference, so edits to it change the in-memory settings
        // but reach disk only through UpdateSettings; for an unknown id a new default instance is
        // made on each call, and edits to it are lost unless passed to UpdateSettings.
        return ModelSettings.TryGetValue(modelId, out var settings) ? settings : Models.ModelSettings.Default;
    }

    /// <summary>
    /// Update settings for a specific model.
    /// </summary>
    public void UpdateSettings(string modelId, ModelSettings settings)
    {
        // Adds or replaces the entry, then writes the whole dictionary; if the save is refused or
        // fails, the change stays in memory for this session only.
        ModelSettings[modelId] = settings;
        SaveSettings();
    }

    /// <summary>
    /// One-shot migration of the legacy global transcription settings into the selected model's
    /// per-model settings. Runs at most once per settings file: the PerModelSettingsMigrated
    /// marker is set whether or not anything was copied, so a value changed afterwards in either
    /// place is never clobbered by a later global → model copy.
    /// </summary>
    /// <returns>True when any global value was copied onto a model.</returns>
    public bool MigrateGlobalDefaults(AppSettings settings)
    {
        if (settings.PerModelSettingsMigrated)
            return false;

        var modelId = settings.SelectedModelId;
        // When the model already has an entry, Apply changes that stored object in place; a new
        // object is stored only through UpdateSettings below.
        var model = ModelSettings.TryGetValue(modelId, out var existing) ? existing : new ModelSettings();
        var copied = ModelSettingsMigration.Apply(settings, model);
        if (copied)
        {
            UpdateSettings(modelId, model); // persists
            _logger.LogInformation("Migrated legacy global transcription settings into model {ModelId}", modelId);
        }
        // Set even when nothing was copied; only the passed object changes here, and this method
        // does not write AppSettings to disk.
        settings.PerModelSettingsMigrated = true;
        return copied;
    }

    /// <summary>The models directory (<c>%LocalAppData%\Lesskeys\Models</c> by default).</summary>
    public string ModelsDirectoryPath => _modelsDirectory;

    /// <summary>Non-empty when model_settings.json was unreadable: the file is then
    /// backed up and never overwritten this session.</summary>
    public string? SavesDisabledReason => _saveGuard.DisabledReason;

    /// <summary>
    /// Indented output for the settings file, created once and reused for every save.
    /// </summary>
    private static readonly JsonSerializerOptions s_settingsWriteOptions = new() { WriteIndented = true };

    private void LoadSettings()
    {
        // The loader reports a status instead of throwing, and each branch below decides both the
        // in-memory starting point and whether later saves may overwrite the file.
        var outcome = JsonPersistence.LoadDictionaryGuarded<ModelSettings>(_settingsFilePath);
        switch (outcome.Status)
        {
            // With no file yet, the dictionary stays empty and the guard keeps its initial state.
            case LoadStatus.Missing:
                return; // first run

            // A fully read file and one with some unreadable entries dropped both become the
            // working set, and saves are allowed; for Partial, the dropped entries leave the file
            // at the next save, since the whole dictionary is written, after the original was
            // copied aside.
            case LoadStatus.Loaded:
            case LoadStatus.Partial:
                if (outcome.Status == LoadStatus.Partial)
                    _logger.LogWarning(
                        "model_settings.json: kept {Kept} models, dropped {Dropped} unreadable - original copied to {Backup}",
                        outcome.Value.Count, outcome.DroppedCount, outcome.QuarantinePath ?? "(copy failed)");
                _saveGuard.Enable();
                ModelSettings = outcome.Value;
                break;

            default:
                // The reason text falls back to the status name when the loader gave none.
                var reason = outcome.Reason ?? outcome.Status.ToString();
                // The guard is disabled here so no save can replace a file that may still hold
                // data; the other branch neither enables nor disables it, and the dictionary stays
                // empty.
                if (outcome.SavesUnsafe)
                {
                    // Can't be sure we got the whole file: keep the copy and never save.
                    _saveGuard.Disable(reason);
                    _logger.LogWarning(
                        "model_settings.json {Status} ({Reason}) - saves are DISABLED this session to protect the file; copy kept at {Quarantine}",
                        outcome.Status, outcome.Reason, outcome.QuarantinePath ?? "(none)");
                }
                else
                {
                    // The damaged file has been moved to quarantine, so saving defaults
                    // can't overwrite anything.
                    _logger.LogWarning(
                        "model_settings.json {Status} ({Reason}) - damaged file moved to {Quarantine}; model settings start at defaults",
                        outcome.Status, outcome.Reason, outcome.QuarantinePath);
                }
                break;
        }
    }

    private void SaveSettings()
    {
        // Allow returns false to block the save and hands its reason to the callback, which logs
        // the refusal.
        if (!_saveGuard.Allow(reason => _logger.LogWarning(
                "model_settings.json: save REFUSED - {Reason}. Model settings changes are kept in memory only this session.", reason)))
            return;

        // Write failures are logged and swallowed, so UpdateSettings, DeleteModel and the
        // migration carry on with the in-memory state.
        try
        {
            JsonPersistence.Save(_settingsFilePath, ModelSettings, s_settingsWriteOptions);
        }
        catch (System.Exception ex)
        {
            _logger.LogWarning(ex, "Failed to save model settings");
        }
    }

    /// <summary>
    /// Uses binary units, with one decimal for gigabytes and none below: 1_610_612_736 bytes gives
    /// 1.5GB, 5_000_000 bytes is about 4.77 MiB and gives 5MB, 3_000 gives 3KB and 512 gives 512B.
    /// </summary>
    private static string FormatFileSize(long bytes) =>
        bytes >= 1024 * 1024 * 1024 ? $"{bytes / (1024.0 * 1024 * 1024):F1}GB" :
        bytes >= 1024 * 1024 ? $"{bytes / (1024.0 * 1024):F0}MB" :
        bytes >= 1024 ? $"{bytes / 1024.0:F0}KB" : $"{bytes}B";
}

/// <summary>
/// Per-model transcription settings.
/// </summary>
public sealed class ModelSettings
{
    /// <summary>
    /// These defaults are the baseline that ModelSettingsMigration compares against: auto language,
    /// BeamSize -1, detection on, hotword score 1.50, and everything else zero, false or empty.
    /// </summary>
    public string Language { get; set; } = "auto";
    public bool Translate { get; set; }
    public bool SuppressBlank { get; set; }
    public bool SuppressNonSpeechTokens { get; set; }
    public float Temperature { get; set; }
    public int BeamSize { get; set; } = -1;
    public string PromptContext { get; set; } = string.Empty;
    public int MaxSegmentLength { get; set; }
    public bool WordTimestamps { get; set; }
    public bool DetectLanguage { get; set; } = true;
    public bool PermissiveDecoding { get; set; }
    public float BlankPenalty { get; set; }
    public int OnnxThreadCount { get; set; }
    public string Hotwords { get; set; } = string.Empty;
    public float HotwordsScore { get; set; } = 1.50f;
    public List<string> PreferredLanguages { get; set; } = new();

    [JsonIgnore]
    public static int MaxPreferredLanguages => 4;

    /// <summary>
    /// Filled on the first read of AvailableLanguages and returned from then on, so the order
    /// reflects the cultures installed at that moment.
    /// </summary>
    private static IReadOnlyList<(string Code, string Name)>? _cachedLanguages;

    /// <summary>
    /// List languages for the picker: auto first, then the languages of the cultures
    /// installed on the OS (e.g. "en-US"), then the remaining languages in master-list order.
    /// </summary>
    [JsonIgnore]
    public static IReadOnlyList<(string Code, string Name)> AvailableLanguages
    {
        get
        {
            if (_cachedLanguages != null)
                return _cachedLanguages;

            var systemIsoCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // If enumeration throws, the codes gathered so far are kept; with none gathered, the
            // list is auto followed by the master order.
            try
            {
                foreach (var ci in System.Globalization.CultureInfo.GetCultures(System.Globalization.CultureTypes.InstalledWin32Cultures))
                {
                    // Neutral cultures and the invariant culture are skipped, and any code that is
                    // not exactly two letters is dropped, so three-letter master entries such as
                    // yue or haw are never moved forward.
                    if (ci.IsNeutralCulture || ci == System.Globalization.CultureInfo.InvariantCulture) continue;
                    var code = ci.TwoLetterISOLanguageName;
                    if (!string.IsNullOrEmpty(code) && code.Length == 2)
                        systemIsoCodes.Add(code);
                }
            }
            catch { /* fall back to master list order */ }

            // Two passes over the master list keep its order within each group: with en-US and
            // fr-FR installed, the result starts auto, English, French, then Chinese, Spanish and
            // the rest, each language once.
            var result = new List<(string Code, string Name)> { ("auto", "Auto-detect") };
            foreach (var lang in MasterLanguages)
            {
                if (systemIsoCodes.Contains(lang.Code))
                    result.Add(lang);
            }
            foreach (var lang in MasterLanguages)
            {
                if (!systemIsoCodes.Contains(lang.Code))
                    result.Add(lang);
            }
            _cachedLanguages = result;
            return result;
        }
    }

    private static readonly (string Code, string Name)[] MasterLanguages =
    {
        ("en", "English"), ("zh", "Chinese"), ("es", "Spanish"), ("hi", "Hindi"),
        ("ar", "Arabic"), ("pt", "Portuguese"), ("bn", "Bengali"), ("ru", "Russian"),
        ("ja", "Japanese"), ("pa", "Punjabi"), ("de", "German"), ("jw", "Javanese"),
        ("ko", "Korean"), ("fr", "French"), ("te", "Telugu"), ("mr", "Marathi"),
        ("tr", "Turkish"), ("ta", "Tamil"), ("vi", "Vietnamese"), ("ur", "Urdu"),
        ("it", "Italian"), ("th", "Thai"), ("gu", "Gujarati"), ("pl", "Polish"),
        ("uk", "Ukrainian"), ("fa", "Persian"), ("ms", "Malay"), ("kn", "Kannada"),
        ("ml", "Malayalam"), ("or", "Oriya"), ("my", "Burmese"), ("nl", "Dutch"),
        ("ro", "Romanian"), ("yo", "Yoruba"), ("ne", "Nepali"), ("si", "Sinhala"),
        ("am", "Amharic"), ("az", "Azerbaijani"), ("ha", "Hausa"), ("uz", "Uzbek"),
        ("id", "Indonesian"), ("tl", "Tagalog"), ("yue", "Cantonese"), ("cs", "Czech"),
        ("el", "Greek"), ("sv", "Swedish"), ("hu", "Hungarian"), ("be", "Belarusian"),
        ("ca", "Catalan"), ("fi", "Finnish"), ("da", "Danish"), ("no", "Norwegian"),
        ("nn", "Nynorsk"), ("sk", "Slovak"), ("bg", "Bulgarian"), ("hr", "Croatian"),
        ("sr", "Serbian"), ("bs", "Bosnian"), ("sl", "Slovenian"), ("lt", "Lithuanian"),
        ("lv", "Latvian"), ("et", "Estonian"), ("mk", "Macedonian"), ("sq", "Albanian"),
        ("is", "Icelandic"), ("ga", "Irish"), ("cy", "Welsh"), ("gd", "Scottish Gaelic"),
        ("br", "Breton"), ("eu", "Basque"), ("gl", "Galician"), ("oc", "Occitan"),
        ("lb", "Luxembourgish"), ("fo", "Faroese"), ("mt", "Maltese"), ("la", "Latin"),
        ("he", "Hebrew"), ("hy", "Armenian"), ("ka", "Georgian"), ("ps", "Pashto"),
        ("sd", "Sindhi"), ("tg", "Tajik"), ("tk", "Turkmen"), ("kk", "Kazakh"),
        ("mn", "Mongolian"), ("tt", "Tatar"), ("ba", "Bashkir"), ("sw", "Swahili"),
        ("af", "Afrikaans"), ("sn", "Shona"), ("so", "Somali"), ("mg", "Malagasy"),
        ("ln", "Lingala"), ("lo", "Lao"), ("km", "Khmer"), ("bo", "Tibetan"),
        ("as", "Assamese"), ("sa", "Sanskrit"), ("su", "Sundanese"), ("mi", "Maori"),
        ("ht", "Haitian Creole"), ("yi", "Yiddish"), ("haw", "Hawaiian"),
    };

    /// <summary>
    /// A new instance on every read, so callers can change it without affecting other defaults.
    /// </summary>
    public static ModelSettings Default => new();

    /// <summary>
    /// Maps stored settings onto engine options: an empty Language becomes auto, an empty prompt
    /// becomes a null InitialPrompt, OnnxThreadCount becomes MaxThreads, and PreferredLanguages is
    /// copied into a new array so later list edits do not reach the options.
    /// </summary>
    public TranscriptionOptions ToTranscriptionOptions() => new()
    {
        Language = string.IsNullOrEmpty(Language) ? "auto" : Language,
        PreferredLanguages = PreferredLanguages.ToArray(),
        Translate = Translate,
        Temperature = Temperature,
        BeamSize = BeamSize,
        SuppressBlank = SuppressBlank,
        SuppressNonSpeechTokens = SuppressNonSpeechTokens,
        InitialPrompt = string.IsNullOrEmpty(PromptContext) ? null : PromptContext,
        MaxSegmentLength = MaxSegmentLength,
        WordTimestamps = WordTimestamps,
        PermissiveDecoding = PermissiveDecoding,
        MaxThreads = OnnxThreadCount,
    };
}

/// <summary>The global→per-model settings migration, as a pure static so the copy rules
/// are testable without ModelManager's file I/O.</summary>
public static class ModelSettingsMigration
{
    /// <summary>
    /// Copies each legacy global flag onto the model when the model still holds that field's
    /// default-constructor value and the global value differs from it.
    /// </summary>
    /// <returns>True when any global value was copied onto the model.</returns>
    public static bool Apply(AppSettings global, ModelSettings model)
    {
        // A fresh instance supplies each field's default, so the checks below follow any change to
        // the initializers in ModelSettings.
        var d = new ModelSettings(); // field defaults; exact match with the constructor
        bool copied = false;

        // A global auto or blank language is not copied, since it would only restore the default.
        if (model.Language == d.Language && !string.IsNullOrWhiteSpace(global.SelectedLanguage) && global.SelectedLanguage != "auto")
        {
            model.Language = global.SelectedLanguage;
            copied = true;
        }
        // Runs only when the model has no preferred languages; the first spelling of a
        // case-insensitive duplicate is kept and at most four remain, so en, blank, EN, fr, de,
        // es, it gives en, fr, de, es.
        if (model.PreferredLanguages.Count == 0 && global.PreferredLanguages is { Count: > 0 } langs)
        {
            // Drop blanks and duplicates, capped at the maximum.
            model.PreferredLanguages = langs
                .Where(l => !string.IsNullOrWhiteSpace(l))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(ModelSettings.MaxPreferredLanguages)
                .ToList();
            // A global list of only blanks still replaces the model's list with an empty one, but
            // it does not count as a copy.
            copied |= model.PreferredLanguages.Count > 0;
        }
        // For the boolean flags only a true global value is copied, because false already equals
        // the default.
        if (model.Translate == d.Translate && global.TranslateToEnglish)
        {
            model.Translate = true;
            copied = true;
        }
        if (model.SuppressBlank == d.SuppressBlank && global.SuppressBlankAudio)
        {
            model.SuppressBlank = true;
            copied = true;
        }
        // Temperature and BeamSize are copied when the model still holds its default and the
        // global value differs from it, for example a global beam size of 5 over the default -1.
        if (model.Temperature == d.Temperature && global.Temperature != 0f)
        {
            model.Temperature = global.Temperature;
            copied = true;
        }
        if (model.BeamSize == d.BeamSize && global.BeamSize != d.BeamSize)
        {
            model.BeamSize = global.BeamSize;
            copied = true;
        }
        // The model prompt counts as unset only when null or empty, while a whitespace-only global
        // prompt is not copied.
        if (string.IsNullOrEmpty(model.PromptContext) && !string.IsNullOrWhiteSpace(global.PromptContext))
        {
            model.PromptContext = global.PromptContext;
            copied = true;
        }
        // Zero is the default for both counts, so only a nonzero global value is copied.
        if (model.MaxSegmentLength == d.MaxSegmentLength && global.MaxSegmentLength != 0)
        {
            model.MaxSegmentLength = global.MaxSegmentLength;
            copied = true;
        }
        if (model.WordTimestamps == d.WordTimestamps && global.WordTimestamps)
        {
            model.WordTimestamps = true;
            copied = true;
        }
        if (model.OnnxThreadCount == d.OnnxThreadCount && global.OnnxThreadCount != 0)
        {
            model.OnnxThreadCount = global.OnnxThreadCount;
            copied = true;
        }

        // The model object has been changed in place either way; the caller decides whether to
        // store and save it.
        return copied;
    }
}
