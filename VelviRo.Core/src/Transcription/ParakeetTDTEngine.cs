using System.Buffers.Binary;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace VelviRo.Core.Transcription;

public sealed class ParakeetTDTEngine : ITranscriptionEngine, IDisposable
{
    private readonly ParakeetMelSpectrogram _melComputer = new();
    private readonly SemaphoreSlim _semaphore = new(1, 1);

    private InferenceSession? _encoderSession;
    private InferenceSession? _decoderSession;
    private InferenceSession? _joinerSession;
    private string[]? _vocabulary;
    private int _blankTokenId;
    private int _vocabSize;
    private bool _disposed;

    private const int DecoderDim = 640;
    private const int LstmLayers = 2;

    public bool IsModelLoaded => _encoderSession is not null && _decoderSession is not null && _joinerSession is not null;

    public async Task LoadModelAsync(string modelPath, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();

            var encoderPath = Path.Combine(modelPath, "encoder.int8.onnx");
            var decoderPath = Path.Combine(modelPath, "decoder.int8.onnx");
            var joinerPath  = Path.Combine(modelPath, "joiner.int8.onnx");
            var tokensPath  = Path.Combine(modelPath, "tokens.txt");

            foreach (var (path, name) in new[]
            {
                (encoderPath, "encoder.int8.onnx"),
                (decoderPath, "decoder.int8.onnx"),
                (joinerPath,  "joiner.int8.onnx"),
                (tokensPath,  "tokens.txt"),
            })
            {
                if (!File.Exists(path))
                    throw new FileNotFoundException($"Parakeet TDT file not found: {name}", path);
            }

            progress?.Report(0.05);

            _vocabulary = LoadVocabulary(tokensPath);
            if (_vocabulary.Length == 0)
                throw new InvalidOperationException("Parakeet TDT vocabulary is empty.");
            // The blank token is taken to be the last vocabulary entry, so tokens.txt must list it
            // with the highest id.
            _blankTokenId = _vocabulary.Length - 1;
            // Joiner logits beyond this count are duration logits; with 1025 entries, index 1025
            // onward holds durations.
            _vocabSize = _vocabulary.Length;

            progress?.Report(0.10);

            using var encoderSessionOptions = CreateSessionOptions();
            // Each old session is disposed and dropped just before its replacement is built, so a
            // failure midway leaves the engine reporting IsModelLoaded false.
            _encoderSession?.Dispose();
            _encoderSession = null;
            _encoderSession = await Task.Run(() => new InferenceSession(encoderPath, encoderSessionOptions), cancellationToken).ConfigureAwait(false);

            progress?.Report(0.40);

            using var decoderSessionOptions = CreateSessionOptions();
            _decoderSession?.Dispose();
            _decoderSession = null;
            _decoderSession = await Task.Run(() => new InferenceSession(decoderPath, decoderSessionOptions), cancellationToken).ConfigureAwait(false);

            progress?.Report(0.70);

            using var joinerSessionOptions = CreateSessionOptions();
            _joinerSession?.Dispose();
            _joinerSession = null;
            _joinerSession = await Task.Run(() => new InferenceSession(joinerPath, joinerSessionOptions), cancellationToken).ConfigureAwait(false);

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
            if (!IsModelLoaded || _vocabulary is null)
                throw new InvalidOperationException("No Parakeet TDT model loaded. Call LoadModelAsync first.");

            if (samples.Length == 0)
                return TranscriptionResult.Simple(string.Empty, null, TimeSpan.Zero);

            cancellationToken.ThrowIfCancellationRequested();

            // Samples are assumed to be 16 kHz mono, so 32000 samples give 2 seconds.
            var audioDurationSec = samples.Length / 16000f;

            // Compute log-mel spectrogram.
            var (melFeatures, numFrames) = _melComputer.Compute(samples);
            // Audio too short for a single mel frame yields empty text but keeps its real
            // duration.
            if (numFrames == 0)
                return TranscriptionResult.Simple(string.Empty, null, TimeSpan.FromSeconds(audioDurationSec));

            // Bring the features into the encoder's [1, 128, T] layout.
            var transposed = ParakeetMelSpectrogram.TransposeForOnnx(melFeatures, numFrames);

            // Run encoder
            var (encodedData, encoderDim, encoderFrames) = await RunEncoderAsync(transposed, numFrames, cancellationToken).ConfigureAwait(false);

            // TDT greedy decoding
            var result = await TdtGreedyDecodeAsync(encodedData, encoderDim, encoderFrames, cancellationToken).ConfigureAwait(false);

            return TranscriptionResult.Simple(result, null, TimeSpan.FromSeconds(audioDurationSec));
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Run the encoder:
    ///   audio_signal: float32 [1, 128, T]
    ///   length:       int64   [1]
    /// Returns the "outputs" tensor of shape [1, dim, frames].
    /// </summary>
    private async Task<(float[] data, int dim, int frames)> RunEncoderAsync(float[] transposed, int numFrames, CancellationToken ct)
    {
        var audioSignal = new DenseTensor<float>(transposed, [1, 128, numFrames]);
        var lengths     = new DenseTensor<long>(new long[] { numFrames }, [1]);

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("audio_signal", audioSignal),
            NamedOnnxValue.CreateFromTensor("length", lengths),
        };

        using var results = await Task.Run(() => _encoderSession!.Run(inputs), ct).ConfigureAwait(false);

        var first = results.FirstOrDefault(r => r.Name == "outputs") ?? throw new InvalidOperationException("Parakeet TDT encoder produced no 'outputs'.");
        var tensor = first.AsTensor<float>();
        var dims = tensor.Dimensions;
        if (dims.Length != 3)
            throw new InvalidOperationException($"Unexpected encoder output shape: {string.Join(",", dims.ToArray())}");

        var encodedDim = dims[1];
        var encodedFrames = dims[2];
        var data = tensor.ToArray();

        return (data, encodedDim, encodedFrames);
    }

    /// <summary>
    /// Run decoder with explicit target token and LSTM state,
    /// returns (decoder output, updated LSTM hidden state, updated LSTM cell state).
    /// Outputs:
    ///   outputs = decoder output  [1, 640, 1]
    ///   states  = LSTM hidden state [2, 1, 640]
    ///   162     = LSTM cell state   [2, 1, 640]
    /// </summary>
    private async Task<(float[] decoderOut, float[] lstmH, float[] lstmC)> RunDecoderAsync(int token, float[] lstmH, float[] lstmC, CancellationToken ct)
    {
        // targets: shape (1, 1) dtype int32
        var targets      = new DenseTensor<int>(new int[] { token }, [1, 1]);
        // target_length: shape (1,) dtype int32
        var targetLength = new DenseTensor<int>(new int[] { 1 }, [1]);

        // states.1: LSTM hidden state shape [2, 1, 640]
        var h0 = new DenseTensor<float>((float[])lstmH.Clone(), [LstmLayers, 1, DecoderDim]);
        // onnx::Slice_3: LSTM cell state shape [2, 1, 640]
        var c0 = new DenseTensor<float>((float[])lstmC.Clone(), [LstmLayers, 1, DecoderDim]);

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("targets",       targets),
            NamedOnnxValue.CreateFromTensor("target_length", targetLength),
            NamedOnnxValue.CreateFromTensor("states.1",      h0),
            NamedOnnxValue.CreateFromTensor("onnx::Slice_3", c0),
        };

        using var results = await Task.Run(() => _decoderSession!.Run(inputs), ct).ConfigureAwait(false);

        var outputs = results.FirstOrDefault(r => r.Name == "outputs") ?? throw new InvalidOperationException("Parakeet TDT decoder produced no 'outputs'.");
        var states  = results.FirstOrDefault(r => r.Name == "states") ?? throw new InvalidOperationException("Parakeet TDT decoder produced no 'states'.");
        var cells   = results.FirstOrDefault(r => r.Name == "162") ?? throw new InvalidOperationException("Parakeet TDT decoder produced no '162' (LSTM C state).");

        var decoderData = outputs.AsTensor<float>().ToArray();
        var updH = states.AsTensor<float>().ToArray();
        var updC = cells.AsTensor<float>().ToArray();

        return (decoderData, updH, updC);
    }

    /// <summary>
    /// Run joiner for one encoder frame:
    ///   encoder_outputs: float32 [1, encoderDim, 1]
    ///   decoder_outputs: float32 [1, 640, 1]
    /// Returns the token logits followed by the duration logits.
    /// </summary>
    private async Task<float[]> RunJoinerAsync(float[] encoderFrame, float[] decoderOut, int encoderDim, CancellationToken ct)
    {
        var encTensor = new DenseTensor<float>((float[])encoderFrame.Clone(), [1, encoderDim, 1]);
        var decTensor = new DenseTensor<float>((float[])decoderOut.Clone(), [1, DecoderDim, 1]);

        var inputs = new List<NamedOnnxValue>
        {
            NamedOnnxValue.CreateFromTensor("encoder_outputs", encTensor),
            NamedOnnxValue.CreateFromTensor("decoder_outputs", decTensor),
        };

        using var results = await Task.Run(() => _joinerSession!.Run(inputs), ct).ConfigureAwait(false);

        var logits = results.FirstOrDefault(r => r.Name == "outputs") ?? throw new InvalidOperationException("Parakeet TDT joiner produced no 'outputs'.");
        return logits.AsTensor<float>().ToArray();
    }

    /// <summary>
    /// TDT greedy decode using the predicted duration for each step:
    ///   t = 0
    ///   while t < encoder_length:
    ///     logits = joiner(encoder[:, :, t], decoder_output)
    ///     token  = argmax(logits[:vocab])
    ///     t     += argmax(logits[vocab:])   (at least 1 after a blank)
    ///
    /// Notes:
    ///   • The encoder output is read front to back, frame by frame.
    ///   • LSTM state is only updated when a real (non-blank) emission is made,
    ///     so blank frames do not pollute the decoder's LSTM state.
    /// </summary>
    private async Task<string> TdtGreedyDecodeAsync(float[] encoderData, int encoderDim, int encoderFrames, CancellationToken ct)
    {
        var lstmH = new float[LstmLayers * DecoderDim];
        // Zeroed state for both LSTM layers, 2 * 640 = 1280 floats each for hidden and cell.
        var lstmC = new float[LstmLayers * DecoderDim];

        // Initial decoder step (before any token): always runs with blank to warm up LSTM.
        var (decoderOut, h0, c0) = await RunDecoderAsync(_blankTokenId, lstmH, lstmC, ct).ConfigureAwait(false);
        lstmH = h0;
        lstmC = c0;

        var t = 0;
        var emittedTokens = new List<int>();
        // Caps joiner calls at five per encoder frame as a guard against a loop that never ends;
        // with 100 frames at most 500 steps run.
        var maxIterations = encoderFrames * 5;
        var iterations = 0;

        while (t < encoderFrames && iterations < maxIterations)
        {
            ct.ThrowIfCancellationRequested();
            iterations++;

            var frame = new float[encoderDim];
            for (var d = 0; d < encoderDim; d++)
                frame[d] = encoderData[(d * encoderFrames) + t];

            var logits = await RunJoinerAsync(frame, decoderOut, encoderDim, ct).ConfigureAwait(false);

            var allOutVocab = logits.Length;
            var numDurations = allOutVocab - _vocabSize;
            // The joiner must return at least one duration logit after the vocabulary, otherwise
            // no step size can be chosen.
            if (numDurations <= 0)
                throw new InvalidOperationException($"Joiner output size ({allOutVocab}) is smaller than vocab size ({_vocabSize}).");

            var tokenArgmax = 0;
            var tokenMax = float.NegativeInfinity;
            for (var v = 0; v < _vocabSize; v++)
            {
                if (logits[v] > tokenMax)
                {
                    tokenMax = logits[v];
                    tokenArgmax = v;
                }
            }

            // Duration argmax over the logits that follow the vocabulary.
            var bestDuration = 0;
            var dMax = float.NegativeInfinity;
            for (var d = 0; d < numDurations; d++)
            {
                var idx = _vocabSize + d;
                if (logits[idx] > dMax)
                {
                    dMax = logits[idx];
                    bestDuration = d;
                }
            }

            if (tokenArgmax == _blankTokenId)
            {
                // Blank emission: advance by the model-chosen duration (or 1 if predicted 0).
                // No LSTM update (standard TDT: decoder LSTM only moves on actual tokens).
                t += Math.Max(1, bestDuration);
                continue;
            }

            // Real token: record it, update LSTM state, then advance by the predicted duration; a
            // duration of 0 stays on this frame for its next token.
            emittedTokens.Add(tokenArgmax);

            (decoderOut, h0, c0) = await RunDecoderAsync(tokenArgmax, lstmH, lstmC, ct).ConfigureAwait(false);
            lstmH = h0;
            lstmC = c0;

            t += bestDuration;
        }

        var tokenStrings = new List<string>(emittedTokens.Count);
        foreach (var tok in emittedTokens)
        {
            // Ids outside the vocabulary are dropped rather than failing the whole transcript.
            if (tok >= 0 && tok < _vocabulary!.Length)
                tokenStrings.Add(_vocabulary[tok]);
        }

        // SentencePiece marks word starts with '▁'; turning it into a space and trimming yields
        // plain text, so "▁hello▁world" becomes "hello world".
        return string.Concat(tokenStrings).Replace('▁', ' ').Trim();
    }

    private static string[] LoadVocabulary(string path)
    {
        var lines = File.ReadAllLines(path);
        // -1, so a file without a valid line yields an empty array, which the caller refuses.
        var maxId = -1;

        var parsedLines = new List<(string Token, int Id)>();
        foreach (var line in lines)
        {
            var trimmed = line.Trim();
            if (string.IsNullOrEmpty(trimmed))
                continue;
            // Splitting at the last space keeps tokens that themselves contain spaces; "a b 7"
            // yields token "a b" with id 7.
            var lastSpace = trimmed.LastIndexOf(' ');
            if (lastSpace < 0)
                continue;
            var token = trimmed[..lastSpace];
            if (!int.TryParse(trimmed[(lastSpace + 1)..], out var idx))
                continue;
            parsedLines.Add((token, idx));
            maxId = Math.Max(maxId, idx);
        }

        // The array is sized by the highest id, so gaps in the ids stay as empty strings and
        // duplicate ids keep the last token read.
        var vocabulary = new string[maxId + 1];
        Array.Fill(vocabulary, string.Empty);
        foreach (var (token, idx) in parsedLines)
        {
            vocabulary[idx] = token;
        }

        return vocabulary;
    }

    private static SessionOptions CreateSessionOptions()
    {
        var options = new SessionOptions();
        // DirectML is tried first; if it cannot be appended the session runs on the default CPU
        // provider.
        try { options.AppendExecutionProvider_DML(); } catch { /* fall back to CPU */ }
        options.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
        return options;
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        _disposed = true;
        _encoderSession?.Dispose();
        _encoderSession = null;
        _decoderSession?.Dispose();
        _decoderSession = null;
        _joinerSession?.Dispose();
        _joinerSession = null;
        _semaphore.Dispose();
    }
}
