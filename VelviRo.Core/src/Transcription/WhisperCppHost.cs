/*
 * Managed mirrors of native whisper interop types: device kinds, callback delegates, sampling and
 * alignment-head enums, and the context and full-run parameter structs. The structs cross into
 * native code by value, so field order, field sizes and one-byte booleans must match the native
 * layout exactly. Adding, removing or reordering a field shifts every later field and corrupts the
 * call. Callback fields hold raw function pointers paired with user-data pointers.
 */
using System.Runtime.InteropServices;

namespace VelviRo.Core.Transcription;

/// <summary>
/// Values are explicit, so each device kind keeps its number even if members are reordered.
/// </summary>
public enum GgmlDeviceType
{
    Cpu = 0,
    Gpu = 1,
    Igpu = 2,
    Accel = 3,
}

/// <summary>
/// Cdecl matches the native calling convention and U1 returns a one-byte C bool; returning true
/// asks the native run to abort. Any delegate handed to native code must stay referenced until the
/// run ends, or garbage collection can free it.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
[return: MarshalAs(UnmanagedType.U1)]
internal delegate bool WhisperAbortCallback(nint userData);

/// <summary>
/// Cdecl progress callback that receives native context and state handles, a progress percentage
/// and the user data pointer.
/// </summary>
[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
internal delegate void WhisperProgressCallback(nint ctx, nint state, int progress, nint userData);

/// <summary>
/// Mirrors the native strategy numbering: greedy is zero and beam search is one.
/// </summary>
internal enum WhisperSamplingStrategy
{
    Greedy = 0,
    BeamSearch = 1,
}

/// <summary>
/// Presets that choose the alignment heads for DTW token timestamps; NTopMost reads DtwNTop and
/// Custom reads DtwAheads.
/// </summary>
internal enum WhisperAlignmentHeadsPreset
{
    None = 0,
    NTopMost = 1,
    Custom = 2,
    TinyEn = 3,
    Tiny = 4,
    BaseEn = 5,
    Base = 6,
    SmallEn = 7,
    Small = 8,
    MediumEn = 9,
    Medium = 10,
    LargeV1 = 11,
    LargeV2 = 12,
    LargeV3 = 13,
    LargeV3Turbo = 14,
}

/// <summary>
/// One alignment head: a text layer index and a head index, laid out as two ints.
/// </summary>
internal struct WhisperAhead
{
    public int NTextLayer;
    public int NHead;
}

/// <summary>
/// Counted array of NHeads WhisperAhead entries at address Heads; that memory must stay valid while
/// the context uses it.
/// </summary>
internal struct WhisperAheads
{
    public nuint NHeads;
    public nint Heads;
}

/// <summary>
/// Parameters for creating a native context; the field order must match the native struct.
/// </summary>
internal struct WhisperContextParams
{
    /// <summary>
    /// U1 marshals this bool as one byte, as the native struct expects; the default four-byte
    /// marshalling would shift every later field.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public bool UseGpu;
    [MarshalAs(UnmanagedType.U1)]
    public bool FlashAttn;
    /// <summary>
    /// Index of the GPU to use when UseGpu is true.
    /// </summary>
    public int GpuDevice;
    [MarshalAs(UnmanagedType.U1)]
    public bool DtwTokenTimestamps;
    /// <summary>
    /// Chooses the heads for DTW timestamps; depending on the preset, DtwNTop or DtwAheads supplies
    /// the detail.
    /// </summary>
    public WhisperAlignmentHeadsPreset DtwAheadsPreset;
    public int DtwNTop;
    public WhisperAheads DtwAheads;
    /// <summary>
    /// Native size_t; nuint follows the pointer width.
    /// </summary>
    public nuint DtwMemSize;
}

/// <summary>
/// Per-run decoding parameters passed by value; every position matters, down to the callback,
/// grammar and VAD fields at the end.
/// </summary>
internal struct WhisperFullParams
{
    /// <summary>
    /// Decides whether GreedyBestOf or the beam-search fields apply.
    /// </summary>
    public WhisperSamplingStrategy Strategy;
    public int NThreads;
    /// <summary>
    /// Upper bound on tokens of earlier text used as context.
    /// </summary>
    public int NMaxTextCtx;
    /// <summary>
    /// Window of audio to process, in milliseconds; a duration of zero runs to the end of the
    /// audio.
    /// </summary>
    public int OffsetMs;
    public int DurationMs;
    [MarshalAs(UnmanagedType.U1)]
    public bool Translate;
    /// <summary>
    /// When true, text decoded earlier is not fed back as a prompt.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public bool NoContext;
    [MarshalAs(UnmanagedType.U1)]
    public bool NoTimestamps;
    /// <summary>
    /// Forces the whole run into a single output segment.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public bool SingleSegment;
    /// <summary>
    /// Native console printing switches; they do not change the decoded text.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public bool PrintSpecial;
    [MarshalAs(UnmanagedType.U1)]
    public bool PrintProgress;
    [MarshalAs(UnmanagedType.U1)]
    public bool PrintRealtime;
    [MarshalAs(UnmanagedType.U1)]
    public bool PrintTimestamps;
    /// <summary>
    /// Enables per-token timestamps, filtered by TholdPt and TholdPtSum.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public bool TokenTimestamps;
    public float TholdPt;
    public float TholdPtSum;
    /// <summary>
    /// Maximum segment length in characters, with zero meaning no limit; SplitOnWord moves splits
    /// to word boundaries.
    /// </summary>
    public int MaxLen;
    [MarshalAs(UnmanagedType.U1)]
    public bool SplitOnWord;
    public int MaxTokens;
    [MarshalAs(UnmanagedType.U1)]
    public bool DebugMode;
    /// <summary>
    /// Encoder audio context size; zero keeps the model default.
    /// </summary>
    public int AudioCtx;
    [MarshalAs(UnmanagedType.U1)]
    public bool TdrzEnable;
    /// <summary>
    /// String fields are raw pointers to null-terminated native strings, which the caller must
    /// allocate and keep alive until the run returns.
    /// </summary>
    public nint SuppressRegex;
    public nint InitialPrompt;
    [MarshalAs(UnmanagedType.U1)]
    public bool CarryInitialPrompt;
    /// <summary>
    /// Native array of PromptNTokens token ids.
    /// </summary>
    public nint PromptTokens;
    public int PromptNTokens;
    /// <summary>
    /// Language code pointer; DetectLanguage asks native code to detect the language instead.
    /// </summary>
    public nint Language;
    [MarshalAs(UnmanagedType.U1)]
    public bool DetectLanguage;
    [MarshalAs(UnmanagedType.U1)]
    public bool SuppressBlank;
    [MarshalAs(UnmanagedType.U1)]
    public bool SuppressNst;
    /// <summary>
    /// Decoding starts at Temperature and rises by TemperatureInc when the EntropyThold or
    /// LogprobThold checks fail.
    /// </summary>
    public float Temperature;
    public float MaxInitialTs;
    public float LengthPenalty;
    public float TemperatureInc;
    public float EntropyThold;
    public float LogprobThold;
    /// <summary>
    /// Threshold above which a segment is treated as having no speech.
    /// </summary>
    public float NoSpeechThold;
    /// <summary>
    /// Number of candidates sampled in greedy mode.
    /// </summary>
    public int GreedyBestOf;
    /// <summary>
    /// Beam width and patience, which matter only when Strategy is BeamSearch.
    /// </summary>
    public int BeamSearchBeamSize;
    public float BeamSearchPatience;
    /// <summary>
    /// Each callback slot pairs a raw function pointer with user data that native code passes back
    /// unchanged; a zero pointer leaves that callback unset.
    /// </summary>
    public nint NewSegmentCallback;
    public nint NewSegmentCallbackUserData;
    /// <summary>
    /// Progress target, with the signature of WhisperProgressCallback.
    /// </summary>
    public nint ProgressCallback;
    public nint ProgressCallbackUserData;
    public nint EncoderBeginCallback;
    public nint EncoderBeginCallbackUserData;
    /// <summary>
    /// Abort target, with the signature of WhisperAbortCallback; native code checks it during the
    /// run.
    /// </summary>
    public nint AbortCallback;
    public nint AbortCallbackUserData;
    public nint LogitsFilterCallback;
    public nint LogitsFilterCallbackUserData;
    /// <summary>
    /// Native grammar rule array of NGrammarRules entries; IStartRule picks the starting rule and
    /// GrammarPenalty weights tokens outside the grammar.
    /// </summary>
    public nint GrammarRules;
    public nuint NGrammarRules;
    public nuint IStartRule;
    public float GrammarPenalty;
    /// <summary>
    /// Turns on voice-activity detection with the model at VadModelPath before decoding.
    /// </summary>
    [MarshalAs(UnmanagedType.U1)]
    public bool Vad;
    public nint VadModelPath;
    /// <summary>
    /// VAD tuning: the detection threshold, minimum speech and silence in milliseconds, maximum
    /// speech in seconds, padding in milliseconds, and overlap between segments.
    /// </summary>
    public float VadThreshold;
    public int VadMinSpeechDurationMs;
    public int VadMinSilenceDurationMs;
    public float VadMaxSpeechDurationS;
    public int VadSpeechPadMs;
    public float VadSamplesOverlap;
}
