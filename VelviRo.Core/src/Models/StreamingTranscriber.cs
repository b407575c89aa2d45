using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using VelviRo.Core.Transcription;

namespace VelviRo.Core.Models;

/// <summary>
/// Overlapping-window streaming transcription.
///
/// Appends audio continuously, then on a cadence runs Whisper over the
/// most recent W-second window with a W−S overlap, aligning tokens across
/// the overlap with the previous window's tokens. Emits
/// <see cref="StitchedTokens"/> (thread-safe accessor to the latest merge).
///
/// Defaults: W=30 s, S=5 s, 25 s overlap.
/// </summary>
public sealed class StreamingTranscriber : IDisposable {
    /// <summary>
    /// Counts assume 16 kHz mono: 30 s is 480000 samples and the stride of 5 s is 80000, leaving a
    /// 25 s overlap between windows.
    /// </summary>
    public const int WindowSamples = 30 * 16000;
    public const int StrideSamples = 5 * 16000;

    private readonly WhisperEngine _engine;
    private readonly TranscriptionOptions _options;
    /// <summary>
    /// Starts at the next window's first sample: each cut drops the stride that no later window
    /// reads, so memory stays about one window.
    /// </summary>
    private readonly List<float> _buffer = new();
    private readonly object _bufferLock = new();
    private volatile ConcurrentQueue<TokenAligner.Token> _stitched = new();
    private List<TokenAligner.Token> _prevWindowTokens = new();
    private int _windowsDispatched;
    private CancellationTokenSource? _runnerCts;
    private Task? _runnerTask;
    private bool _disposed;

    public StreamingTranscriber(WhisperEngine engine, TranscriptionOptions options) {
        _engine = engine;
        _options = options;
    }

    /// <summary>Fires whenever the stitched token list has been updated.</summary>
    public event EventHandler? WindowProduced;

    public string StitchedText =>
        string.Join(string.Empty, _stitched.Select(t => t.Text));

    /// <summary>Snapshot of all tokens emitted so far, in chronological order.</summary>
    public IReadOnlyList<TokenAligner.Token> StitchedTokens =>
        _stitched.ToList();

    /// <summary>Append PCM samples to the rolling capture buffer.</summary>
    public void Append(ReadOnlySpan<float> samples) {
        if (samples.Length == 0) return;
        lock (_bufferLock) {
            for (int i = 0; i < samples.Length; i++) _buffer.Add(samples[i]);
        }
    }

    /// <summary>
    /// Start the background runner. Dispatches Whisper windows on a cadence
    /// driven by availability. Idempotent.
    /// </summary>
    public void Start() {
        if (_disposed) throw new ObjectDisposedException(nameof(StreamingTranscriber));
        // A second Start while running does nothing; after StopAsync the task is cleared and Start
        // can run again.
        if (_runnerTask is not null) return;
        _runnerCts = new CancellationTokenSource();
        _runnerTask = Task.Run(() => RunnerLoopAsync(_runnerCts.Token));
    }

    public async Task StopAsync() {
        if (_runnerCts is not { } cts) return;
        try { cts.Cancel(); } catch { }
        // Resumes on any thread, so Dispose blocking a thread with a synchronization context
        // does not wait on itself.
        try { if (_runnerTask is not null) await _runnerTask.ConfigureAwait(false); }
        catch (OperationCanceledException) { }
        _runnerCts = null;
        _runnerTask = null;
    }

    public void Dispose() {
        if (_disposed) return;
        _disposed = true;
        // Blocks on the async stop so the runner has ended before Dispose returns.
        try { StopAsync().GetAwaiter().GetResult(); }
        catch { }
    }

    private async Task RunnerLoopAsync(CancellationToken ct) {
        while (!ct.IsCancellationRequested) {
            // Try to dispatch a new window if we have enough unprocessed
            // buffer since the last cut.
            float[]? window = null;
            int nextCut;
            lock (_bufferLock) {
                // Window k starts at k × 80000 samples of the session, e.g. the third window (k=2)
                // covers samples 160000 to 639999; the buffer begins at that start.
                nextCut = _windowsDispatched * StrideSamples;
                // A window is cut only once the full 30 s past its start exists, so the first
                // output needs 30 s of audio and each later one 5 more.
                if (_buffer.Count >= WindowSamples) {
                    window = new float[WindowSamples];
                    _buffer.CopyTo(0, window, 0, WindowSamples);
                    _buffer.RemoveRange(0, StrideSamples);
                    _windowsDispatched++;
                }
            }

            if (window is null) {
                try { await Task.Delay(250, ct); }
                catch (OperationCanceledException) { break; }
                continue;
            }

            try {
                var result = await _engine.TranscribeAsync(window, _options, ct);
                // Segment times are within the window; the window's start puts them on the
                // session's timeline, where the earlier tokens are.
                double windowStart = nextCut / 16000.0;
                var tokens = result.Segments
                    .Select(s => new TokenAligner.Token(s.Text, windowStart + s.StartTime.TotalSeconds,
                                                       windowStart + s.EndTime.TotalSeconds, 1f))
                    .ToList();

                var align = TokenAligner.Align(_prevWindowTokens, tokens, 0.5);
                // A filled queue is swapped in whole, so a reader sees the previous list or the
                // new one, never a partial one.
                _stitched = new ConcurrentQueue<TokenAligner.Token>(align.MergedTokens);
                // The merged result, not just the new window, becomes the base for the next
                // alignment.
                _prevWindowTokens = align.MergedTokens.ToList();
                WindowProduced?.Invoke(this, EventArgs.Empty);
            }
            catch (OperationCanceledException) { break; }
            catch {
                // Continue quietly; a single failed window shouldn't kill the session.
            }
        }
    }
}
