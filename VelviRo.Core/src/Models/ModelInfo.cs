namespace VelviRo.Core.Models;

/// <summary>
/// Id and Name are required at creation because the capability checks below read them.
/// </summary>
public sealed class ModelInfo
{
    public required string Id { get; init; }
    public required string Name { get; init; }
    public string Description { get; init; } = string.Empty;
    public ModelType Type { get; init; }
    public long SizeBytes { get; init; }
    public string DownloadUrl { get; init; } = string.Empty;
    public string FileName { get; init; } = string.Empty;
    public bool IsBuiltIn { get; init; }
    /// <summary>
    /// IsDownloaded and LocalPath stay settable after creation so local status can change without
    /// rebuilding the model.
    /// </summary>
    public bool IsDownloaded { get; set; }
    public string? LocalPath { get; set; }

    /// <summary>
    /// Whisper, Qwen3-ASR and MMS models support explicit language selection in the UI.
    /// </summary>
    public bool SupportsLanguageSelection => Type is ModelType.WhisperGgml or ModelType.QwenASR or ModelType.MMS;

    /// <summary>Can accept initial prompt text (Whisper, Qwen)</summary>
    public bool SupportsPromptContext => Type is ModelType.WhisperGgml or ModelType.QwenASR;

    /// <summary>Supports translation to English</summary>
    public bool SupportsTranslation => Type is ModelType.WhisperGgml;

    /// <summary>Supports multi-language speech recognition beyond a fixed / English-only vocabulary</summary>
    public bool SupportsMultilingual
    {
        // Any type not listed, including ones added later, counts as multilingual by default.
        get
        {
            // && binds tighter than ||, so a Multilingual name wins over every English-only check.
            // Example: a name ending ".en" that also contains "Multilingual" counts as
            // multilingual.
            return Type switch
            {
                // CTC Parakeet is English only
                ModelType.ParakeetCTC => false,
                // TDT Parakeet is English only unless its name says Multilingual
                ModelType.ParakeetTDT => Name.Contains("Multilingual", StringComparison.OrdinalIgnoreCase),
                ModelType.QwenASR => true,
                ModelType.Voxtral => true,
                ModelType.MMS => true,
                // Whisper: ".en" / English models are English only unless marked Multilingual
                ModelType.WhisperGgml => !Id.EndsWith(".en", StringComparison.OrdinalIgnoreCase)
                                         && !Name.EndsWith(".en", StringComparison.OrdinalIgnoreCase)
                                         && !Name.Contains("English", StringComparison.OrdinalIgnoreCase)
                                         || Name.Contains("Multilingual", StringComparison.OrdinalIgnoreCase),
                _ => true
            };
        }
    }

    /// <summary>
    /// Built-in models show their description in the label; any model that is not built in always
    /// shows "(Custom)", whatever its description.
    /// </summary>
    public string DisplayName => IsBuiltIn ? $"{Name} ({Description})" : $"{Name} (Custom)";
}
