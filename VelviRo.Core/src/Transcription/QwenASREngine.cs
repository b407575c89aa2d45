using System.Runtime.InteropServices;

namespace VelviRo.Core.Transcription;

public sealed class QwenASREngine : ITranscriptionEngine, IDisposable
{
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private nint _ctx;
    private bool _disposed;

    private static readonly Dictionary<string, string> LanguageCodeToName = new(StringComparer.OrdinalIgnoreCase)
    {
        ["zh"] = "Chinese",
        ["en"] = "English",
        ["ar"] = "Arabic",
        ["de"] = "German",
        ["fr"] = "French",
        ["es"] = "Spanish",
        ["pt"] = "Portuguese",
        ["it"] = "Italian",
        ["ko"] = "Korean",
        ["ru"] = "Russian",
        ["th"] = "Thai",
        ["vi"] = "Vietnamese",
        ["ja"] = "Japanese",
        ["tr"] = "Turkish",
        ["hi"] = "Hindi",
        ["nl"] = "Dutch",
        ["pl"] = "Polish",
    };

    public bool IsModelLoaded => _ctx != nint.Zero;

    public async Task LoadModelAsync(string modelPath, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!Directory.Exists(modelPath))
                throw new FileNotFoundException($"Qwen3-ASR model directory not found: {modelPath}");

            progress?.Report(0.1);

            // The previous native context is freed before loading, so a failed load leaves no
            // model loaded rather than the old one.
            if (_ctx != nint.Zero)
            {
                QwenASRInterop.Free(_ctx);
                _ctx = nint.Zero;
            }

            // Load in a background thread since it may take several seconds for large models.
            var ctx = await Task.Run(() => QwenASRInterop.Load(modelPath), cancellationToken).ConfigureAwait(false);
            if (ctx == nint.Zero)
                throw new InvalidOperationException($"qwen_load() returned null for {modelPath}");

            _ctx = ctx;
            progress?.Report(1.0);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task<TranscriptionResult> TranscribeAsync(float[] samples, TranscriptionOptions options, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            if (_ctx == nint.Zero)
                throw new InvalidOperationException("No Qwen3-ASR model loaded. Call LoadModelAsync first.");

            if (samples.Length == 0)
                return TranscriptionResult.Simple(string.Empty, null, TimeSpan.Zero);

            cancellationToken.ThrowIfCancellationRequested();

            var audioDurationSec = samples.Length / 16000f;

            // Configure language forcing.
            // The ISO code ("en", "de") is converted to the language name the model expects ("English", "German").
            // "auto" or unrecognized codes → no forcing.
            string? forceLanguage = null;
            if (!string.IsNullOrEmpty(options.Language)
                && !string.Equals(options.Language, "auto", StringComparison.OrdinalIgnoreCase))
            {
                // An unknown code leaves forceLanguage null, which clears any forced language left
                // from an earlier call.
                LanguageCodeToName.TryGetValue(options.Language, out forceLanguage);
            }

            // Language and prompt are state on the shared context, so both are set on every call,
            // including to null, so an earlier request's settings don't carry over.
            QwenASRInterop.SetForceLanguage(_ctx, forceLanguage);

            // Configure transcription prompt (user phrase hints, etc.)
            var prompt = string.IsNullOrWhiteSpace(options.InitialPrompt) ? null : options.InitialPrompt;
            QwenASRInterop.SetPrompt(_ctx, prompt);

            // Transcribe with pinned audio buffer.
            var resultText = await Task.Run(() =>
            {
                // The array is pinned so the garbage collector cannot move it while native code
                // reads through the raw pointer.
                var handle = GCHandle.Alloc(samples, GCHandleType.Pinned);
                try
                {
                    var ptr = handle.AddrOfPinnedObject();
                    var result = QwenASRInterop.TranscribeAudio(_ctx, ptr, samples.Length);
                    // The result buffer is read and freed inside the pinned block, before the
                    // handle is released.
                    return QwenASRInterop.ReadAndFreeResult(result);
                }
                finally
                {
                    handle.Free();
                }
            }, cancellationToken).ConfigureAwait(false);

            if (resultText is null)
                throw new InvalidOperationException("Qwen3-ASR transcription returned no result.");

            return TranscriptionResult.Simple(resultText.Trim(), null, TimeSpan.FromSeconds(audioDurationSec));
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        if (_ctx != nint.Zero)
        {
            QwenASRInterop.Free(_ctx);
            _ctx = nint.Zero;
        }

        // The semaphore is disposed last, after the native context has been released.
        _semaphore.Dispose();
    }
}

/// <summary>
/// P/Invoke bindings for the qwen-asr C library.
/// The library exports pure C functions (no class wrapper).
/// </summary>
internal static class QwenASRInterop
{
    private const string LibName = "qwen_asr";

    /// <summary>
    /// Load a Qwen3-ASR model from a directory.
    /// Returns pointer to the model context, or NULL on failure.
    /// </summary>
    [DllImport(LibName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "qwen_load")]
    internal static extern nint Load([MarshalAs(UnmanagedType.LPUTF8Str)] string dir);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "qwen_free")]
    internal static extern void Free(nint ctx);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "qwen_transcribe_audio")]
    internal static extern nint TranscribeAudio(nint ctx, nint audio, int nSamples);

    [DllImport(LibName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "qwen_set_force_language")]
    internal static extern void SetForceLanguage(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string? lang);

    [DllImport(LibName, CharSet = CharSet.Ansi, CallingConvention = CallingConvention.Cdecl, EntryPoint = "qwen_set_prompt")]
    internal static extern void SetPrompt(nint ctx, [MarshalAs(UnmanagedType.LPUTF8Str)] string? prompt);

    /// <summary>
    /// Free a buffer allocated by the C runtime (used by qwen_transcribe_audio).
    /// The C library allocates with MSVC malloc/free, so we call ucrtbase.dll directly.
    /// </summary>
    [DllImport("ucrtbase", CallingConvention = CallingConvention.Cdecl, EntryPoint = "free")]
    internal static extern void CrtFree(nint ptr);

    /// <summary>
    /// Read a UTF-8 string from a C-allocated buffer and free it.
    /// </summary>
    internal static string? ReadAndFreeResult(nint resultPtr)
    {
        if (resultPtr == nint.Zero)
            return null;

        var text = Marshal.PtrToStringUTF8(resultPtr);
        // The string is copied out by PtrToStringUTF8 first, so the native buffer can be freed
        // before returning.
        CrtFree(resultPtr);
        return text;
    }
}
