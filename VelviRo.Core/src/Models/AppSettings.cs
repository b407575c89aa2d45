namespace VelviRo.Core.Models;

/// <summary>
/// The app-wide settings: the selected model and the global transcription defaults that
/// per-model settings are migrated from, the quality preset and the recordings folder.
/// </summary>
public sealed class AppSettings
{
    public string SelectedModelId { get; set; } = "ggml-base";
    public bool PerModelSettingsMigrated { get; set; }
    public string SelectedLanguage { get; set; } = "auto";
    public List<string> PreferredLanguages { get; set; } = new();
    public bool TranslateToEnglish { get; set; }
    public bool SuppressBlankAudio { get; set; }
    public float Temperature { get; set; }
    public int BeamSize { get; set; } = -1;
    public string PromptContext { get; set; } = string.Empty;
    public int MaxSegmentLength { get; set; }
    public bool WordTimestamps { get; set; }
    public int OnnxThreadCount { get; set; }
    public string QualityPreset { get; set; } = Models.QualityPreset.Precise;
    public SpeakerEmbeddingModel SpeakerEmbeddingModel { get; set; } = SpeakerEmbeddingModel.Precise;

    /// <summary>The configured recordings folder; empty means the default.</summary>
    public string RecordingsRoot { get; set; } = string.Empty;
}
