/*
 * Wraps one native whisper context behind a semaphore. LoadModelAsync frees any previous context
 * and builds a new one from a model file, TranscribeAsync turns the options into decode
 * parameters, may pick a language among preferred ones, runs the native decode on a worker thread
 * and reads the segments back, and UnloadModel or Dispose free the context. The static constructor
 * sends every import of "whisper" through a resolver that loads the bundled natives once. Each
 * native call on the context is made while the semaphore is held, and a model must be loaded
 * before TranscribeAsync can decode.
 */
using System.Runtime.InteropServices;

namespace VelviRo.Core.Transcription;

/// <summary>
/// Whisper ASR engine over the native whisper.cpp library, driven through the interop types in
/// WhisperCppHost. The library comes from the build's runtimes/&lt;os&gt;-&lt;arch&gt;/ folder (the
/// Whisper.net.Runtime natives), else from beside the executable (see <see cref="NativeLibraryCheck"/>).
/// </summary>
public sealed class WhisperEngine : ITranscriptionEngine
{
    private const string Lib = "whisper";

    /// <summary>Loaded once: the resolver is asked again for each native method's first call.</summary>
    private static readonly Lazy<nint> Bundled = new(LoadBundled);

    /// <summary>
    /// Runs before the first native call of this type; only the name "whisper" is answered, and 0
    /// (other names, or a failed bundled load) lets the runtime fall back to its default probing.
    /// </summary>
    static WhisperEngine() =>
        NativeLibrary.SetDllImportResolver(typeof(WhisperEngine).Assembly, (name, _, _) => name == Lib ? Bundled.Value : 0);

    /// <summary>
    /// Loads the ggml libraries before whisper itself: the Linux builds ask for them by a soname
    /// (".so.0") that no file carries, which a library already loaded answers. 0 leaves the default search.
    /// </summary>
    private static nint LoadBundled()
    {
        // Only Windows and other systems are told apart, so anything not Windows uses the "linux-"
        // folder; on a 64-bit Intel process the architecture gives "x64", so the folder is
        // runtimes/win-x64 or runtimes/linux-x64.
        var dir = Path.Combine(AppContext.BaseDirectory, "runtimes", (OperatingSystem.IsWindows() ? "win-" : "linux-")
            + RuntimeInformation.ProcessArchitecture.ToString().ToLowerInvariant());
        nint handle = 0;
        // Loads dependencies first and keeps only the last handle, whisper's own; on Windows
        // "ggml-base-whisper" becomes "ggml-base-whisper.dll", elsewhere
        // "libggml-base-whisper.so". The first failure returns 0, while libraries already loaded
        // stay loaded.
        foreach (var name in new[] { "ggml-base-whisper", "ggml-cpu-whisper", "ggml-whisper", Lib })
            if (!NativeLibrary.TryLoad(Path.Combine(dir, OperatingSystem.IsWindows() ? name + ".dll" : $"lib{name}.so"), out handle))
                return 0;
        return handle;
    }

    /// <summary>
    /// The "_by_ref" functions return native parameter blocks that are copied into managed structs
    /// and then released with the matching free call.
    /// </summary>
    [DllImport(Lib)] private static extern nint whisper_context_default_params_by_ref();
    [DllImport(Lib)] private static extern void whisper_free_context_params(nint p);
    /// <summary>
    /// UTF-8 marshalling carries non-ASCII model paths through intact.
    /// </summary>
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

    /// <summary>The log-prob bar below which a high-recall decode still falls back to a higher temperature.</summary>
    private const float HighRecallLogprobThold = -1.5f;

    /// <summary>Serializes loading, decoding and unloading on the one native context.</summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// Native context handle, 0 while no model is loaded; written only under the semaphore.
    /// </summary>
    private nint _ctx;

    public bool IsModelLoaded => _ctx != 0;

    public async Task LoadModelAsync(string modelPath, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // Checked before taking the semaphore, so a missing file fails without touching the loaded
        // model.
        if (!File.Exists(modelPath)) throw new FileNotFoundException($"Whisper model file not found: {modelPath}");
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            // The old model goes before the new one loads, so a failed load leaves no model rather
            // than the previous one.
            Free();
            progress?.Report(0.1);
            // The token only stops the worker from starting; once the native load has begun it
            // runs to the end.
            _ctx = await Task.Run(() =>
            {
                var ptr = whisper_context_default_params_by_ref();
                // The default block is copied and freed in the finally even if loading throws.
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
        // Every path past this wait reaches the finally that releases it.
        await _semaphore.WaitAsync(cancellationToken);
        // UTF-8 buffers handed to the native parameters; they must outlive whisper_full and are
        // freed in the finally.
        var strings = new List<nint>();
        try
        {
            if (_ctx == 0) throw new InvalidOperationException("No Whisper model is loaded.");
            // Beam search only when a size is set and high recall is off: BeamSize 5 gives a beam
            // of 5, but BeamSize 5 with HighRecall gives greedy decoding.
            var beam = options.BeamSize > 0 && !options.HighRecall;
            // Starts from the library's defaults for that strategy; only the fields set below
            // differ.
            var p = DefaultParams(beam ? WhisperSamplingStrategy.BeamSearch : WhisperSamplingStrategy.Greedy);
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
            if (beam) p.BeamSearchBeamSize = options.BeamSize;
            // Temperature fallback keeps its entropy (compression-ratio) exit; permissive decoding
            // drops the no-speech and log-prob exits, high recall keeps a lenient log-prob one.
            if (options.PermissiveDecoding || options.HighRecall) p.NoSpeechThold = float.PositiveInfinity;
            // When both flags are on, the high-recall threshold assigned next replaces this one,
            // so -1.5 wins.
            if (options.PermissiveDecoding) p.LogprobThold = float.NegativeInfinity;
            if (options.HighRecall)
            {
                p.GreedyBestOf = 1;
                p.LogprobThold = HighRecallLogprobThold;
            }
            // A local copy so the worker thread uses the handle read under the semaphore.
            var ctx = _ctx;
            var decodeLanguage = options.Language;
            // Auto within preferred languages: the most probable of them, by whisper's own language probabilities.
            if (decodeLanguage is "" or "auto" && options.PreferredLanguages.Count > 0)
            {
                var probs = await Task.Run(() => LanguageProbabilities(ctx, samples, options.EffectiveThreadCount), cancellationToken);
                // With preferred ["de", "en"] and probabilities de 0.2, en 0.7 this picks "en";
                // codes the model did not report are skipped, and when none remain (also when
                // detection failed) MaxBy gives null and the language stays "" or "auto".
                decodeLanguage = options.PreferredLanguages.Where(probs.ContainsKey).MaxBy(code => probs[code]) ?? decodeLanguage;
            }
            p.Language = Utf8(decodeLanguage, strings);
            if (!string.IsNullOrEmpty(options.InitialPrompt)) p.InitialPrompt = Utf8(options.InitialPrompt, strings);
            // Both delegates stay referenced until whisper_full returns.
            WhisperProgressCallback onProgress = (_, _, percent, _) => progress?.Report(percent);
            // Polled by the native decode; returning true once cancellation is requested ends the
            // run early.
            WhisperAbortCallback onAbort = _ => cancellationToken.IsCancellationRequested;
            // A function pointer does not keep its delegate alive, hence the KeepAlive calls after
            // the decode returns.
            p.ProgressCallback = Marshal.GetFunctionPointerForDelegate(onProgress);
            p.AbortCallback = Marshal.GetFunctionPointerForDelegate(onAbort);
            // No token here: the decode must finish on the context it holds, and cancellation
            // reaches it only through the abort callback.
            int rc = await Task.Run(() => whisper_full(ctx, p, samples, samples.Length));
            GC.KeepAlive(onProgress);
            GC.KeepAlive(onAbort);
            // Checked before the return code, so an aborted run surfaces as
            // OperationCanceledException rather than a decoding failure.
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
            // Empty segment texts stay in the list but are left out of the joined text; the
            // duration assumes 16 kHz, so 48,000 samples give 3 s.
            return new TranscriptionResult(string.Join(" ", segments.Select(s => s.Text).Where(t => t.Length > 0)),
                language, segments, TimeSpan.FromSeconds(samples.Length / 16_000.0));
        }
        finally
        {
            // Runs on failure too and before the release, so no buffer outlives the call.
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
            // Unlike TranscribeAsync, no model gives an empty result instead of an exception.
            if (_ctx == 0) return new Dictionary<string, float>();
            var ctx = _ctx;
            return await Task.Run(() => LanguageProbabilities(ctx, samples, TranscriptionOptions.BackgroundThreadCount), cancellationToken);
        }
        finally { _semaphore.Release(); }
    }

    /// <summary>Language probabilities on the first 30 s; empty when whisper could not work them out. Call under the semaphore.</summary>
    private static Dictionary<string, float> LanguageProbabilities(nint ctx, float[] samples, int threads)
    {
        var result = new Dictionary<string, float>();
        // One slot for each id from 0 to the highest, so the loop below covers every language.
        var probs = new float[whisper_lang_max_id() + 1];
        if (whisper_pcm_to_mel(ctx, samples, samples.Length, threads) != 0 || whisper_lang_auto_detect(ctx, 0, threads, probs) < 0)
            return result;
        for (int id = 0; id < probs.Length; id++)
            if (Marshal.PtrToStringUTF8(whisper_lang_str(id)) is { } code) result[code] = probs[id];
        return result;
    }

    public void UnloadModel()
    {
        // A blocking wait, so the caller's thread waits out any decode in progress.
        _semaphore.Wait();
        try { Free(); }
        finally { _semaphore.Release(); }
    }

    /// <summary>
    /// A second call finds the handle at 0 and frees nothing.
    /// </summary>
    public void Dispose() => UnloadModel();

    /// <summary>
    /// Callers must hold the semaphore.
    /// </summary>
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

    /// <summary>
    /// The pointer is recorded in the caller's list, which owns and frees it.
    /// </summary>
    private static nint Utf8(string text, List<nint> owned)
    {
        var ptr = Marshal.StringToCoTaskMemUTF8(text);
        owned.Add(ptr);
        return ptr;
    }
}
