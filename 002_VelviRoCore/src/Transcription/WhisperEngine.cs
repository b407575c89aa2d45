using System.Runtime.InteropServices;

namespace VelviRo.Core.Transcription;

/// <summary>
/// Whisper ASR engine over the native whisper.cpp library shipped beside the executable (see
/// <see cref="NativeLibraryCheck"/>), driven through the interop types in WhisperCppHost.
/// </summary>
public sealed class WhisperEngine : ITranscriptionEngine
{
    private const string Lib = "whisper";

    [DllImport(Lib)] private static extern nint whisper_context_default_params_by_ref();
    [DllImport(Lib)] private static extern void whisper_free_context_params(nint p);
    [DllImport(Lib)] private static extern nint whisper_init_from_file_with_params(
        [MarshalAs(UnmanagedType.LPUTF8Str)] string path, WhisperContextParams p);
    [DllImport(Lib)] private static extern void whisper_free(nint ctx);
    [DllImport(Lib)] private static extern nint whisper_full_default_params_by_ref(WhisperSamplingStrategy s);
    [DllImport(Lib)] private static extern void whisper_free_params(nint p);
    [DllImport(Lib)] private static extern int whisper_full(nint ctx, WhisperFullParams p, float[] samples, int n);
    [DllImport(Lib)] private static extern int whisper_full_n_segments(nint ctx);
    [DllImport(Lib)] private static extern long whisper_full_get_segment_t0(nint ctx, int i);
    [DllImport(Lib)] private static extern long whisper_full_get_segment_t1(nint ctx, int i);
    [DllImport(Lib)] private static extern nint whisper_full_get_segment_text(nint ctx, int i);
    [DllImport(Lib)] private static extern int whisper_full_lang_id(nint ctx);
    [DllImport(Lib)] private static extern int whisper_lang_max_id();
    [DllImport(Lib)] private static extern nint whisper_lang_str(int id);
    [DllImport(Lib)] private static extern int whisper_pcm_to_mel(nint ctx, float[] samples, int n, int threads);
    [DllImport(Lib)] private static extern int whisper_lang_auto_detect(nint ctx, int offsetMs, int threads, float[] probs);

    /// <summary>Serializes loading, decoding and unloading on the one native context.</summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private nint _ctx;

    public bool IsModelLoaded => _ctx != 0;

    public async Task LoadModelAsync(string modelPath, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(modelPath)) throw new FileNotFoundException($"Whisper model file not found: {modelPath}");
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            Free();
            progress?.Report(0.1);
            _ctx = await Task.Run(() =>
            {
                var ptr = whisper_context_default_params_by_ref();
                try { return whisper_init_from_file_with_params(modelPath, Marshal.PtrToStructure<WhisperContextParams>(ptr)); }
                finally { whisper_free_context_params(ptr); }
            }, cancellationToken);
            if (_ctx == 0) throw new InvalidOperationException($"Whisper could not load the model {modelPath}");
            progress?.Report(1.0);
        }
        finally { _semaphore.Release(); }
    }

    public Task<TranscriptionResult> TranscribeAsync(float[] samples, TranscriptionOptions options, CancellationToken cancellationToken = default) =>
        TranscribeAsync(samples, options, null, cancellationToken);

    /// <summary>Transcribes, reporting the native run's progress in whole percent.</summary>
    public async Task<TranscriptionResult> TranscribeAsync(float[] samples, TranscriptionOptions options,
        IProgress<int>? progress, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        var strings = new List<nint>();
        try
        {
            if (_ctx == 0) throw new InvalidOperationException("No Whisper model is loaded.");
            var p = DefaultParams(options.BeamSize > 0 ? WhisperSamplingStrategy.BeamSearch : WhisperSamplingStrategy.Greedy);
            p.NThreads = options.EffectiveThreadCount;
            p.Translate = options.Translate;
            p.NoTimestamps = options.NoTimestamps;
            p.TokenTimestamps = options.WordTimestamps;
            p.MaxLen = options.MaxSegmentLength;
            p.SuppressBlank = options.SuppressBlank;
            p.SuppressNst = options.SuppressNonSpeechTokens;
            p.Temperature = options.Temperature;
            p.TemperatureInc = options.TemperatureIncrement;
            p.MaxInitialTs = options.MaxInitialTimestamp;
            p.LengthPenalty = options.LengthPenalty;
            if (options.BeamSize > 0) p.BeamSearchBeamSize = options.BeamSize;
            p.Language = Utf8(options.Language, strings);
            if (!string.IsNullOrEmpty(options.InitialPrompt)) p.InitialPrompt = Utf8(options.InitialPrompt, strings);
            // Both delegates stay referenced until whisper_full returns.
            WhisperProgressCallback onProgress = (_, _, percent, _) => progress?.Report(percent);
            WhisperAbortCallback onAbort = _ => cancellationToken.IsCancellationRequested;
            p.ProgressCallback = Marshal.GetFunctionPointerForDelegate(onProgress);
            p.AbortCallback = Marshal.GetFunctionPointerForDelegate(onAbort);
            var ctx = _ctx;
            int rc = await Task.Run(() => whisper_full(ctx, p, samples, samples.Length));
            GC.KeepAlive(onProgress);
            GC.KeepAlive(onAbort);
            cancellationToken.ThrowIfCancellationRequested();
            if (rc != 0) throw new InvalidOperationException($"Whisper decoding failed ({rc}).");

            var segments = new List<TranscriptionSegment>();
            for (int i = 0, n = whisper_full_n_segments(ctx); i < n; i++)
            {
                // Segment times come in hundredths of a second.
                segments.Add(new TranscriptionSegment(TimeSpan.FromMilliseconds(whisper_full_get_segment_t0(ctx, i) * 10),
                    TimeSpan.FromMilliseconds(whisper_full_get_segment_t1(ctx, i) * 10),
                    Marshal.PtrToStringUTF8(whisper_full_get_segment_text(ctx, i))?.Trim() ?? string.Empty));
            }
            var language = Marshal.PtrToStringUTF8(whisper_lang_str(whisper_full_lang_id(ctx)));
            return new TranscriptionResult(string.Join(" ", segments.Select(s => s.Text).Where(t => t.Length > 0)),
                language, segments, TimeSpan.FromSeconds(samples.Length / 16_000.0));
        }
        finally
        {
            strings.ForEach(Marshal.FreeCoTaskMem);
            _semaphore.Release();
        }
    }

    /// <summary>The model's probability for each language on <paramref name="samples"/>, keyed by language code.</summary>
    public async Task<IReadOnlyDictionary<string, float>> LanguageProbabilitiesAsync(float[] samples, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            var result = new Dictionary<string, float>();
            if (_ctx == 0) return result;
            var ctx = _ctx;
            var probs = new float[whisper_lang_max_id() + 1];
            int threads = TranscriptionOptions.BackgroundThreadCount;
            bool ok = await Task.Run(() => whisper_pcm_to_mel(ctx, samples, samples.Length, threads) == 0
                && whisper_lang_auto_detect(ctx, 0, threads, probs) >= 0, cancellationToken);
            if (!ok) return result;
            for (int id = 0; id < probs.Length; id++)
                if (Marshal.PtrToStringUTF8(whisper_lang_str(id)) is { } code) result[code] = probs[id];
            return result;
        }
        finally { _semaphore.Release(); }
    }

    public void UnloadModel()
    {
        _semaphore.Wait();
        try { Free(); }
        finally { _semaphore.Release(); }
    }

    public void Dispose() => UnloadModel();

    private void Free()
    {
        if (_ctx != 0) whisper_free(_ctx);
        _ctx = 0;
    }

    private static WhisperFullParams DefaultParams(WhisperSamplingStrategy strategy)
    {
        var ptr = whisper_full_default_params_by_ref(strategy);
        try { return Marshal.PtrToStructure<WhisperFullParams>(ptr); }
        finally { whisper_free_params(ptr); }
    }

    private static nint Utf8(string text, List<nint> owned)
    {
        var ptr = Marshal.StringToCoTaskMemUTF8(text);
        owned.Add(ptr);
        return ptr;
    }
}
