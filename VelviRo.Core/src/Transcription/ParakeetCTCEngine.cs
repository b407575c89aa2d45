using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace VelviRo.Core.Transcription;

/// <summary>
/// Parakeet CTC ASR engine using ONNX Runtime.
///
/// Model files required in model directory:
///   *.onnx      (an int8 quantized variant is preferred when present)
///   tokens.txt
/// </summary>
public sealed class ParakeetCTCEngine : ITranscriptionEngine
{
    private readonly ParakeetMelSpectrogram _melComputer = new();
    /// <summary>
    /// Serializes loading and transcription so a session is never replaced or disposed while
    /// another call is running it.
    /// </summary>
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    private InferenceSession? _session;
    private string[]? _vocabulary;
    private int _blankTokenId;
    private bool _disposed;

    public bool IsModelLoaded => _session is not null;

    public async Task LoadModelAsync(
        string modelPath,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The path may name a directory or a single .onnx file; in the second case tokens.txt
            // is looked up in the file's folder.
            var modelDir = File.Exists(modelPath) ? Path.GetDirectoryName(Path.GetFullPath(modelPath))! : modelPath;

            var onnxFile = FindOnnxModelFile(modelPath);
            var tokensPath = Path.Combine(modelDir, "tokens.txt");

            if (!File.Exists(onnxFile))
            {
                throw new FileNotFoundException($"Parakeet CTC model file not found: {onnxFile}");
            }

            if (!File.Exists(tokensPath))
            {
                throw new FileNotFoundException($"Parakeet vocabulary file not found: {tokensPath}");
            }

            progress?.Report(0.1);

            _vocabulary = LoadVocabulary(tokensPath);
            if (_vocabulary.Length == 0)
            {
                throw new InvalidOperationException("Parakeet vocabulary is empty.");
            }

            // The blank symbol is taken to be the highest id in the token list; decoding relies on
            // this, so a token file whose blank is elsewhere would emit the blank as text.
            _blankTokenId = _vocabulary.Length - 1;
            progress?.Report(0.3);

            using var sessionOptions = CreateSessionOptions();
            // The old session is disposed and dropped before the new one is built, so if
            // construction fails or is cancelled no model is loaded.
            _session?.Dispose();
            _session = null;
            _session = await Task.Run(
                    () => new InferenceSession(onnxFile, sessionOptions),
                    cancellationToken);

            progress?.Report(1.0);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task<TranscriptionResult> TranscribeAsync(
        float[] samples,
        TranscriptionOptions options,
        CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            // Read once under the lock so the rest of the call works with a single session
            // instance.
            var session = _session;
            if (session is null || _vocabulary is null)
            {
                throw new InvalidOperationException("No Parakeet CTC model loaded. Call LoadModelAsync first.");
            }

            if (samples.Length == 0)
            {
                return TranscriptionResult.Simple(string.Empty, "en", TimeSpan.Zero);
            }

            cancellationToken.ThrowIfCancellationRequested();

            // Duration assumes the samples are mono at 16 kHz; at 48 kHz this would overstate the
            // length threefold.
            var audioDurationSec = samples.Length / 16000f;

            // Compute mel spectrogram
            var (features, numFrames) = _melComputer.Compute(samples);
            // Compute always pads with two seconds, so this only triggers if that padding is
            // shorter than one window.
            if (numFrames == 0)
            {
                return TranscriptionResult.Simple(string.Empty, "en", TimeSpan.FromSeconds(audioDurationSec));
            }

            // Transpose from [frames, bins] to [bins, frames] for ONNX
            var transposed = ParakeetMelSpectrogram.TransposeForOnnx(features, numFrames);

            // Create ONNX input tensors
            var inputTensor = new DenseTensor<float>(transposed, new[] { 1, 128, numFrames });
            // The model takes the frame count as a separate int64 tensor of shape [1].
            var lengthTensor = new DenseTensor<long>(new[] { (long)numFrames }, new[] { 1 });

            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor("audio_signal", inputTensor),
                NamedOnnxValue.CreateFromTensor("length", lengthTensor),
            };

            cancellationToken.ThrowIfCancellationRequested();
            // Inference runs on the thread pool; cancellation only stops the wait from starting,
            // not a Run already in progress.
            using var results = await Task.Run(() => session.Run(inputs), cancellationToken);
            var logitsResult = results.FirstOrDefault(r => r.Name == "logits")
                ?? throw new InvalidOperationException("Parakeet CTC model produced no logits output.");

            var logitsTensor = logitsResult.AsTensor<float>();
            var logitsDims = logitsTensor.Dimensions;

            if (logitsDims.Length != 3)
            {
                throw new InvalidOperationException(
                    $"Unexpected logits shape: expected 3 dimensions, got {logitsDims.Length}.");
            }

            // Logits are read as [batch, frames, vocab]; only batch 1 is ever sent, so the flat
            // array holds frames * vocab values.
            var outputFrames = logitsDims[1];
            var vocabSize = logitsDims[2];
            var logitsData = logitsTensor.ToArray();

            var decoded = CtcGreedyDecode(logitsData, outputFrames, vocabSize);

            return TranscriptionResult.Simple(decoded, "en", TimeSpan.FromSeconds(audioDurationSec));
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// CTC greedy decoding: argmax → remove blanks → collapse duplicates → decode tokens.
    /// </summary>
    private string CtcGreedyDecode(float[] logits, int outputFrames, int vocabSize)
    {
        var tokenIds = new List<int>();
        // Starts at -1 so the first non-blank frame is always kept.
        var previousToken = -1;

        for (var frame = 0; frame < outputFrames; frame++)
        {
            var frameOffset = frame * vocabSize;
            var bestLogit = float.NegativeInfinity;
            var bestIndex = 0;

            for (var v = 0; v < vocabSize; v++)
            {
                var logit = logits[frameOffset + v];
                if (logit > bestLogit)
                {
                    bestLogit = logit;
                    bestIndex = v;
                }
            }

            // CTC: skip blanks, skip repeated tokens
            if (bestIndex != _blankTokenId && bestIndex != previousToken)
            {
                tokenIds.Add(bestIndex);
            }

            previousToken = bestIndex;
        }

        var tokens = new List<string>(tokenIds.Count);
        foreach (var id in tokenIds)
        {
            // Ids past the vocabulary end, possible when the model has more outputs than
            // tokens.txt lists, are dropped silently.
            if ((uint)id < (uint)_vocabulary!.Length)
            {
                tokens.Add(_vocabulary[id]);
            }
        }

        // Replace NeMo sentencepiece underline markers with spaces
        // and trim leading/trailing whitespace
        return string.Concat(tokens).Replace('▁', ' ').Trim();
    }

    /// <summary>
    /// Parse tokens.txt: each line is "token_text token_id".
    /// NeMo tokens use ▁ (U+2581) for word-boundary spaces.
    /// </summary>
    private static string[] LoadVocabulary(string path)
    {
        var lines = File.ReadAllLines(path);
        var maxId = -1;
        var entries = new List<(string Token, int Id)>();

        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed))
            {
                continue;
            }

            // The id is after the last space, so token text may itself contain spaces.
            var lastSpace = trimmed.LastIndexOf(' ');
            if (lastSpace < 0)
            {
                continue;
            }

            var tokenText = trimmed[..lastSpace];
            if (!int.TryParse(trimmed[(lastSpace + 1)..], out var id))
            {
                continue;
            }

            entries.Add((tokenText, id));
            // maxId starts at -1, so a file without a valid line yields an empty array, which
            // the caller's empty check refuses.
            maxId = Math.Max(maxId, id);
        }

        var vocab = new string[maxId + 1];
        // Ids missing from the file decode to the empty string, not null.
        Array.Fill(vocab, string.Empty);

        foreach (var (token, id) in entries)
        {
            // A negative id would throw here; a duplicated id keeps the last line's token.
            vocab[id] = token;
        }

        return vocab;
    }

    private static SessionOptions CreateSessionOptions()
    {
        var options = new SessionOptions();

        // Try DirectML for GPU acceleration on Windows
        try
        {
            // Throws when the DirectML provider isn't in the installed ONNX Runtime build; the
            // session then uses the default CPU provider.
            options.AppendExecutionProvider_DML();
        }
        catch
        {
            // Fall back to CPU if DirectML unavailable
        }

        options.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
        return options;
    }

    /// <summary>
    /// Find the ONNX model file in a directory, or accept a direct path to a model file.
    /// </summary>
    private static string FindOnnxModelFile(string modelDir)
    {
        if (Directory.Exists(modelDir))
        {
            var onnxFiles = Directory.GetFiles(modelDir, "*.onnx");
            if (onnxFiles.Length > 0)
            {
                // Prefer int8 quantized variant for speed
                return onnxFiles.FirstOrDefault(f =>
                           f.Contains("int8", StringComparison.OrdinalIgnoreCase))
                       ?? onnxFiles[0];
            }
        }

        if (File.Exists(modelDir))
        {
            return modelDir;
        }

        throw new FileNotFoundException($"No .onnx model file found in {modelDir}");
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        _session?.Dispose();
        _session = null;
        _semaphore.Dispose();
    }
}
