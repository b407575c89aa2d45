/*
 * Transcribes 16 kHz mono audio with a CTC acoustic model run through ONNX Runtime. LoadModelAsync
 * resolves the .onnx file and vocab.json, parses one vocabulary per language and builds the
 * inference session. TranscribeAsync switches to the requested language's vocabulary when one
 * exists, normalizes the samples to zero mean and unit variance, runs the session and
 * greedy-decodes the logits into text. One semaphore serializes loading and transcription, so the
 * session and vocabulary fields are never swapped in the middle of a run. LoadModelAsync must
 * finish before TranscribeAsync, which otherwise throws InvalidOperationException.
 */
using System.Text.Json;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace VelviRo.Core.Transcription;

// MMS (wav2vec2 CTC) ONNX transcription engine.
public sealed class MMSEngine : ITranscriptionEngine
{
    private InferenceSession? _session;
    /// <summary>
    /// Maps each top-level language key in vocab.json to its token-to-id table; LoadAllVocabs
    /// leaves out any language whose table holds no integer ids.
    /// </summary>
    private Dictionary<string, Dictionary<string, int>>? _allVocabs;
    /// <summary>
    /// Inverted id-to-token table for _currentLanguage, read by CtcGreedyDecode.
    /// </summary>
    private Dictionary<int, string>? _vocabulary;
    private string _currentLanguage = "eng";
    private readonly SemaphoreSlim _semaphore = new(1, 1);
    /// <summary>
    /// Frames whose top-scoring id equals this emit nothing but still reset repeat suppression in
    /// CtcGreedyDecode.
    /// </summary>
    private const int BlankTokenId = 0;
    private const int SampleRate = 16_000;
    private bool _disposed;

    public bool IsModelLoaded => _session is not null;

    // `modelPath` is the model directory holding the .onnx file and vocab.json.
    public async Task LoadModelAsync(
        string modelPath, IProgress<double>? progress = null, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // modelPath may also name the .onnx file itself; vocab.json is then looked up in the
            // file's folder.
            var modelDir = File.Exists(modelPath) ? Path.GetDirectoryName(Path.GetFullPath(modelPath))! : modelPath;
            // Like modelDir above, this accepts either a directory, which is searched for *.onnx,
            // or a path to the model file itself.
            string onnxFilePath = FindOnnxModelFile(modelPath);
            var vocabPath = Path.Combine(modelDir, "vocab.json");

            if (!File.Exists(onnxFilePath))
                throw new FileNotFoundException($"MMS model file not found: {onnxFilePath}");
            if (!File.Exists(vocabPath))
                throw new FileNotFoundException($"MMS vocabulary file not found: {vocabPath}");

            progress?.Report(0.1);

            _allVocabs = LoadAllVocabs(vocabPath);
            if (_allVocabs.Count == 0)
                throw new InvalidOperationException("MMS vocabulary is empty.");

            // Every load resets to "eng"; when vocab.json has no "eng" key, the first enumerated
            // language's table is used while _currentLanguage still reads "eng".
            _currentLanguage = "eng";
            _vocabulary = InvertVocab(_allVocabs.TryGetValue("eng", out var engVocab)
                ? engVocab
                : _allVocabs.Values.First());

            progress?.Report(0.4);

            // The options are disposed when the method exits, after the InferenceSession
            // constructor has used them.
            using var sessionOptions = CreateSessionOptions();
            // The previous session is disposed and dropped before the new one is built, so a
            // failed build leaves no model loaded.
            _session?.Dispose();
            _session = null;
            // Task.Run keeps the model build off the caller's thread; its token can only stop the
            // build before it starts, not while it is running.
            _session = await Task.Run(
                () => new InferenceSession(onnxFilePath, sessionOptions), cancellationToken);

            progress?.Report(1.0);
        }
        finally
        {
            _semaphore.Release();
        }
    }

    public async Task<TranscriptionResult> TranscribeAsync(
        float[] samples, TranscriptionOptions options, CancellationToken cancellationToken = default)
    {
        await _semaphore.WaitAsync(cancellationToken);
        try
        {
            if (_session is null || _allVocabs is null || _vocabulary is null)
                throw new InvalidOperationException("No MMS model loaded. Call LoadModelAsync first.");
            // Empty input returns before normalization, which would otherwise divide by a length
            // of zero.
            if (samples.Length == 0)
                return TranscriptionResult.Simple(string.Empty, _currentLanguage, TimeSpan.Zero);

            cancellationToken.ThrowIfCancellationRequested();

            float audioDurationSec = (float)samples.Length / SampleRate;

            // Example: "ru" maps to "rus"; if vocab.json has a "rus" entry the vocabulary is
            // rebuilt, otherwise the previous vocabulary and language code stay in place and the
            // result reports that language.
            var iso3 = MapToIso639_3(options.Language);
            if (iso3 != _currentLanguage && _allVocabs.ContainsKey(iso3))
            {
                _currentLanguage = iso3;
                _vocabulary = InvertVocab(_allVocabs[iso3]);
            }

            float[] normed = NormalizeAudio(samples);
            int frameCount = normed.Length;
            // Shape [1, sample count]: a batch of one sequence holding the raw normalized samples.
            var inputTensor = new DenseTensor<float>(normed, [1, frameCount]);
            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor("input_values", inputTensor)
            };

            // The mask is added only when the model declares it; all ones because the single
            // sequence carries no padding.
            if (_session.InputMetadata.ContainsKey("attention_mask"))
            {
                var mask = new long[frameCount];
                Array.Fill(mask, 1L);
                var maskTensor = new DenseTensor<long>(mask, [1, frameCount]);
                inputs.Add(NamedOnnxValue.CreateFromTensor("attention_mask", maskTensor));
            }

            cancellationToken.ThrowIfCancellationRequested();

            using var results = await Task.Run(
                () => _session.Run(inputs), cancellationToken);

            // Takes the output named "logits", else the first output; the decode below expects
            // shape [batch, frames, vocab].
            var outputTensor = (results.FirstOrDefault(r => r.Name == "logits")
                                  ?? results.FirstOrDefault()
                                  ?? throw new InvalidOperationException("MMS model produced no output."))
                               .AsTensor<float>();
            var shape = outputTensor.Dimensions;
            if (shape.Length != 3)
                throw new InvalidOperationException($"Unexpected MMS output shape: expected 3 dims, got {shape.Length}.");

            // With a batch of one, the flattened logits are frames × vocab in row-major order,
            // which is how CtcGreedyDecode indexes them.
            int outputFrames = shape[1];
            int vocabSize = shape[2];
            float[] flatLogits = outputTensor.ToArray();
            string decoded = CtcGreedyDecode(flatLogits, outputFrames, vocabSize);

            return TranscriptionResult.Simple(decoded, _currentLanguage, TimeSpan.FromSeconds(audioDurationSec));
        }
        finally
        {
            _semaphore.Release();
        }
    }

    /// <summary>
    /// Normalizes the whole clip at once; the 1e-7 term keeps silence finite: an all-zero clip
    /// gives mean 0, variance 0, invStd ≈ 3162, and the output stays all zeros.
    /// </summary>
    private static float[] NormalizeAudio(float[] audio)
    {
        int len = audio.Length;
        float[] result = new float[len];
        float mean = 0f;
        for (int i = 0; i < len; i++) mean += audio[i];
        mean /= len;
        float variance = 0f;
        for (int i = 0; i < len; i++)
        {
            float centered = audio[i] - mean;
            result[i] = centered;
            variance += centered * centered;
        }
        variance /= len;
        float invStd = 1f / MathF.Sqrt(variance + 1e-7f);
        for (int i = 0; i < len; i++) result[i] *= invStd;
        return result;
    }

    /// <summary>
    /// Per frame takes the highest-scoring id, then drops blanks and repeats of the previous
    /// frame's id: ids 5,5,0,5 decode to two tokens, because the blank between them resets lastId.
    /// Ids missing from the vocabulary are skipped, and '|' becomes a space.
    /// </summary>
    private string CtcGreedyDecode(float[] logits, int outputFrames, int vocabSize)
    {
        var chars = new List<string>();
        int lastId = -1;
        for (int frame = 0; frame < outputFrames; frame++)
        {
            int frameOffset = frame * vocabSize;
            float maxVal = float.NegativeInfinity;
            int maxIdx = 0;
            for (int v = 0; v < vocabSize; v++)
            {
                float val = logits[frameOffset + v];
                // The strict comparison keeps the lowest index when scores tie.
                if (val > maxVal) { maxVal = val; maxIdx = v; }
            }
            if (maxIdx != BlankTokenId && maxIdx != lastId)
            {
                if (_vocabulary!.TryGetValue(maxIdx, out var charStr)) chars.Add(charStr);
            }
            lastId = maxIdx;
        }
        return string.Concat(chars).Replace('|', ' ').Trim();
    }

    private static Dictionary<string, Dictionary<string, int>> LoadAllVocabs(string path)
    {
        var json = File.ReadAllText(path);
        using var doc = JsonDocument.Parse(json);
        var root = doc.RootElement;
        var result = new Dictionary<string, Dictionary<string, int>>();
        foreach (var langProp in root.EnumerateObject())
        {
            var lang = langProp.Name;
            var vocab = new Dictionary<string, int>();
            foreach (var charProp in langProp.Value.EnumerateObject())
            {
                // Values that are not integers are ignored, so such entries never reach the
                // vocabulary.
                if (charProp.Value.TryGetInt32(out int id))
                    vocab[charProp.Name] = id;
            }
            if (vocab.Count > 0)
                result[lang] = vocab;
        }
        return result;
    }

    private static Dictionary<int, string> InvertVocab(Dictionary<string, int> vocab)
    {
        var inv = new Dictionary<int, string>(vocab.Count);
        // If two tokens share an id, the one enumerated later overwrites the earlier one.
        foreach (var (key, value) in vocab)
            inv[value] = key;
        return inv;
    }

    private static string MapToIso639_3(string? code)
    {
        if (string.IsNullOrEmpty(code)) return "eng";
        // Any three-letter code passes through unchanged; "auto" and unlisted two-letter codes
        // fall back to "eng".
        if (code.Length == 3) return code;
        return code switch
        {
            "auto" => "eng",
            "en" => "eng",
            "ru" => "rus",
            "uk" => "ukr",
            "he" => "heb",
            "es" => "spa",
            "fr" => "fra",
            "de" => "deu",
            "it" => "ita",
            "pt" => "por",
            "zh" => "zho",
            "ja" => "jpn",
            "ko" => "kor",
            "ar" => "ara",
            "hi" => "hin",
            "pl" => "pol",
            "nl" => "nld",
            "tr" => "tur",
            "vi" => "vie",
            "th" => "tha",
            _ => "eng"
        };
    }

    private static SessionOptions CreateSessionOptions()
    {
        var opts = new SessionOptions();
        // Failures while adding the DirectML provider are swallowed, so the session then runs on
        // ONNX Runtime's default CPU provider.
        try { opts.AppendExecutionProvider_DML(); } catch { }
        opts.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
        return opts;
    }

    // Picks any *.onnx in modelDir, preferring *quantized* names. Falls back to modelDir being the actual file path if it exists. Throws FileNotFoundException only when neither shape is present.
    private static string FindOnnxModelFile(string modelDir)
    {
        if (Directory.Exists(modelDir))
        {
            // When there is no quantized match, onnxFiles[0] depends on the file system's
            // enumeration order.
            var onnxFiles = Directory.GetFiles(modelDir, "*.onnx");
            if (onnxFiles.Length > 0)
            {
                // Prefer quantized variants when multiple .onnx files share the dir.
                return onnxFiles.FirstOrDefault(f => f.Contains("quantized", StringComparison.OrdinalIgnoreCase))
                    ?? onnxFiles[0];
            }
        }
        if (File.Exists(modelDir)) return modelDir;
        throw new FileNotFoundException($"No .onnx model file found in {modelDir}");
    }

    public void Dispose()
    {
        // Repeated calls return early, so the session and semaphore are disposed only once.
        if (_disposed)
            return;
        _disposed = true;
        _session?.Dispose();
        _session = null;
        _semaphore.Dispose();
    }
}
