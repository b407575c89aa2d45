using VelviRo.Core.Transcription;

namespace VelviRo.Core.Transcription;

/// <summary>
/// Common abstraction for transcription engines (Whisper, Parakeet, MMS).
/// </summary>
public interface ITranscriptionEngine : IDisposable
{
    /// <summary>True when a model is loaded and ready.</summary>
    bool IsModelLoaded { get; }

    /// <summary>
    /// Load a model from a predefined model file path.
    /// </summary>
    Task LoadModelAsync(string modelPath, IProgress<double>? progress = null, CancellationToken cancellationToken = default);

    /// <summary>
    /// Transcribe audio samples (16 kHz mono float) and return the recognised text.
    /// </summary>
    Task<TranscriptionResult> TranscribeAsync(
        float[] samples, TranscriptionOptions options, CancellationToken cancellationToken = default);

    /// <summary>Unload the current model and free native resources.</summary>
    void UnloadModel() { }
}
