namespace VelviRo.Core.Transcription;

using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

/// <summary>
/// Transcription engine backed by the native voxtral library. Calls the native
/// <c>voxtral.dll</c> via P/Invoke.
///
/// This engine constructs a model context from a directory: <c>vox_load(dir)</c>
/// expects the following files in that directory:
/// <list type="bullet">
///   <item><description><c>consolidated.safetensors</c> (model weights)</description></item>
///   <item><description><c>tekken.json</c> (tokenizer)</description></item>
/// </list>
/// </summary>
public sealed class VoxtralEngine : ITranscriptionEngine, IDisposable
{
    /// <summary>
    /// Serializes loading and transcription so the native context is never freed or replaced while
    /// a transcription is using it.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private nint _ctx;
    private bool _disposed;

    public bool IsModelLoaded => _ctx != nint.Zero;

    /// <summary>
    /// Load a Voxtral model from a directory.
    /// <paramref name="modelPath"/> must be a directory containing
    /// <c>consolidated.safetensors</c> and <c>tekken.json</c>.
    /// </summary>
    public async Task LoadModelAsync(string modelPath, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        // A cancellation that arrives while waiting throws before the semaphore is taken, so the
        // finally does not release a slot this call never held.
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            if (!Directory.Exists(modelPath))
                throw new FileNotFoundException($"Voxtral model directory not found: {modelPath}");

            progress?.Report(0.1);

            // The old context is freed before the new load starts; if that load fails, the engine
            // is left with no model loaded.
            if (_ctx != nint.Zero)
            {
                VoxtralInterop.Free(_ctx);
                _ctx = nint.Zero;
            }

            // vox_load runs on a thread pool thread to keep the caller responsive
            nint ctx = await Task.Run(() => VoxtralInterop.Load(modelPath), cancellationToken);
            // A null context from the native loader is the only failure signal it gives, so it is
            // turned into an exception.
            if (ctx == nint.Zero)
                throw new InvalidOperationException($"vox_load() returned null for {modelPath}");

            _ctx = ctx;
            progress?.Report(1.0);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Transcribe 16 kHz mono float32 PCM in [-1, 1].
    /// </summary>
    public async Task<TranscriptionResult> TranscribeAsync(float[] samples, TranscriptionOptions options, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            if (_ctx == nint.Zero)
                throw new InvalidOperationException("No Voxtral model loaded. Call LoadModelAsync first.");

            // Empty audio returns an empty result without touching the native library.
            if (samples.Length == 0)
                return TranscriptionResult.Simple(string.Empty, null, TimeSpan.Zero);

            cancellationToken.ThrowIfCancellationRequested();

            // Duration assumes 16 kHz input: 48,000 samples give 3.0 seconds.
            float audioDurationSec = samples.Length / 16000f;

            // The native call has no cancellation hook, so we run it on a thread
            // pool thread and just wait.
            string? text = await Task.Run(() =>
            {
                // Pinning keeps the GC from moving the array while native code reads it through
                // the raw pointer.
                var pinned = GCHandle.Alloc(samples, GCHandleType.Pinned);
                try
                {
                    nint ptr = pinned.AddrOfPinnedObject();
                    nint raw = VoxtralInterop.TranscribeAudio(_ctx, ptr, samples.Length);
                    return VoxtralInterop.ReadAndFreeResult(raw);
                }
                finally
                {
                    // Unpins even if the native call throws, so the array does not stay pinned.
                    pinned.Free();
                }
            }, cancellationToken);

            // A null result means the native call returned a null pointer.
            if (text is null)
                throw new InvalidOperationException("Voxtral transcription returned no result.");

            // The native API returns plain text without per-token timestamps,
            // so the result carries no segments.
            return TranscriptionResult.Simple(
                text: text.Trim(),
                language: null,
                duration: TimeSpan.FromSeconds(audioDurationSec));
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Not thread-safe against an in-flight call; it does not take the semaphore before freeing the
    /// context.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_ctx != nint.Zero)
        {
            VoxtralInterop.Free(_ctx);
            _ctx = nint.Zero;
        }
        _semaphore.Dispose();
    }
}

/// <summary>
/// Raw P/Invoke surface for voxtral.dll:
///
/// <code>
/// vox_ctx_t *vox_load(const char *model_dir);              // returns ctx*
/// char *vox_transcribe_audio(vox_ctx_t *, const float* audio, int n_samples);   // caller frees with free()
/// void vox_free(vox_ctx_t *ctx);
/// </code>
///
/// Strings returned by Voxtral are allocated with C malloc, so we read them via
/// Marshal.PtrToStringUTF8 then free via the CRT free.
/// </summary>
internal static class VoxtralInterop
{
    private const string LibName = "voxtral";

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, CharSet = CharSet.Ansi, EntryPoint = "vox_load")]
    internal static extern nint Load([MarshalAs(UnmanagedType.LPUTF8Str)] string dir);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "vox_free")]
    internal static extern void Free(nint ctx);

    [DllImport(LibName, CallingConvention = CallingConvention.Cdecl, EntryPoint = "vox_transcribe_audio")]
    internal static extern nint TranscribeAudio(nint ctx, nint audio, int nSamples);

    /// <summary>
    /// Result strings must go back to the same C runtime that allocated them; releasing them
    /// through Marshal.FreeHGlobal or another allocator would corrupt the heap.
    /// </summary>
    [DllImport("ucrtbase", CallingConvention = CallingConvention.Cdecl, EntryPoint = "free")]
    internal static extern void CrtFree(nint ptr);

    /// <summary>
    /// Copies the native UTF-8 string into a managed string and only then frees the native buffer,
    /// so the text outlives the pointer.
    /// </summary>
    internal static string? ReadAndFreeResult(nint resultPtr)
    {
        if (resultPtr == nint.Zero) return null;
        string? text = Marshal.PtrToStringUTF8(resultPtr);
        CrtFree(resultPtr);
        return text;
    }
}
