namespace VelviRo.Core.Models;

/// <summary>
/// One stretch of a transcript: the speaker cluster that spoke it, its time span in seconds,
/// its text, an optional translation and the remembered voice it was matched to.
/// </summary>
public sealed class DiarizedSegment
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public int SpeakerId { get; set; }
    public double StartTime { get; set; }
    public double EndTime { get; set; }
    public string Text { get; set; } = string.Empty;
    public string? TranslatedText { get; set; }
    public Guid? PersistentSpeakerId { get; set; }
}
