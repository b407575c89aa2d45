namespace VelviRo.Core.Models;

/// <summary>
/// The front end and embedding regime that voiceprints are computed with.
/// </summary>
public static class VoiceprintStack
{
    public const string FrontEnd = "fbank80-int16-cmn/v1";

    /// <summary>
    /// The name of the embedding model behind <paramref name="model"/>.
    /// </summary>
    public static string ModelName(SpeakerEmbeddingModel model) =>
        model == SpeakerEmbeddingModel.Fast ? "wespeaker_resnet34" : "wespeaker_resnet293";

    /// <summary>
    /// The ResNet34 string is spelled out rather than built from FrontEnd, so changing FrontEnd
    /// leaves it unchanged.
    /// </summary>
    public static string For(SpeakerEmbeddingModel model) =>
        model == SpeakerEmbeddingModel.Fast
            ? "wespeaker-resnet34-LM/fbank80-int16-cmn/v1"
            : Current;

    /// <summary>
    /// Value of For for any model but ResNet34, so a file whose Stack differs from this came from
    /// another front end or model and its embeddings cannot be compared with local ones.
    /// </summary>
    public const string Current = $"wespeaker-resnet293-LM/{FrontEnd}";

    /// <summary>
    /// Length every embedding must have; vectors of another length cannot be scored against stored
    /// ones.
    /// </summary>
    public const int Dimension = 256;
}

/// <summary>
/// A refusal to read the file, with the rule that was broken.
/// </summary>
public sealed record VoiceprintImportError(string Rule, string Message);

/// <summary>One speaker as the file describes it.</summary>
public sealed record ImportedVoiceprint(
    int Index,
    Guid Id,
    string DisplayName,
    bool UserRenamed,
    float[] Embedding,
    int ConfidenceCount,
    DateTimeOffset FirstSeen,
    DateTimeOffset LastSeen,
    string LastRecordingTitle,
    bool IsLocalUserInFile);

/// <summary>
/// Header plus payload.
/// </summary>
public sealed record VoiceprintFile(
    int FormatVersion,
    DateTimeOffset? ExportedAt,
    string AppName,
    string AppPlatform,
    string AppVersion,
    string AppBuild,
    string Stack,
    string Model,
    int Dimension,
    string Normalization,
    IReadOnlyList<ImportedVoiceprint> Speakers);

/// <summary>A row shown with the choices it offers for itself.
/// Choices are per row.</summary>
public sealed class VoiceprintImportItem
{
    private VoiceprintImportChoice _choice;

    public required ImportedVoiceprint Imported { get; init; }

    public required VoiceprintImportClass Class { get; init; }

    /// The matched row, named by <see cref="MatchName"/>.
    public Guid? MatchId { get; init; }

    public string MatchName { get; init; } = string.Empty;

    public bool MatchedEarlierInFile { get; init; }

    public float Similarity { get; init; }

    /// The choices <see cref="Class"/> allows.
    public required IReadOnlyList<VoiceprintImportChoice> Choices { get; init; }

    public VoiceprintImportChoice Choice
    {
        get => _choice;
        set
        {
            // Rejects any choice not offered for this row, so a value outside Choices is never
            // stored through this setter.
            if (!Choices.Contains(value))
                throw new ArgumentOutOfRangeException(nameof(value), value,
                    $"not offered for {Class}");
            _choice = value;
        }
    }

    /// Sets the recommended choice without checking it against
    /// <see cref="Choices"/>.
    internal void SetDefault(VoiceprintImportChoice choice) => _choice = choice;
}

/// <summary>
/// What the user reviews before anything is written.
/// </summary>
public sealed class VoiceprintImportPlan
{
    public required VoiceprintFile File { get; init; }
    public required IReadOnlyList<VoiceprintImportItem> Items { get; init; }

    /// <summary>
    /// Counts are recomputed from Items on every read; NeedDecisionCount covers only SameVoice and
    /// SameName rows.
    /// </summary>
    public int NewCount => Items.Count(i => i.Class == VoiceprintImportClass.New);
    public int AlreadyHereCount => Items.Count(i => i.Class == VoiceprintImportClass.SameId);
    public int NeedDecisionCount => Items.Count(i => i.Class
        is VoiceprintImportClass.SameVoice or VoiceprintImportClass.SameName);
}

/// <summary>
/// The outcome shown to the user. A failed save still says that nothing
/// changed.
/// </summary>
public sealed record VoiceprintImportResult(
    bool Saved,
    int Added,
    int Merged,
    int Skipped,
    string? Error)
{
    /// <summary>One line for the status bar: the counts, or the failure.</summary>
    public string Summary => Saved
        ? $"Imported {Added}, merged {Merged}, skipped {Skipped}."
        : Error ?? "Import could not be saved — nothing changed.";
}
