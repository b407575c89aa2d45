namespace VelviRo.Core.Models;

/// <summary>
/// Pre-computed per-row tuple handed to the in-memory matcher, with the text
/// fields already folded.
/// </summary>
public readonly struct SearchTarget
{
    /// <summary>
    /// Callers must fold all three strings the same way as the needles, since matching assumes both
    /// sides are already folded.
    /// </summary>
    public SearchTarget(string foldedFlat, string foldedSpeaker,
                        string foldedName, int dayOrdinal)
    {
        FoldedFlat = foldedFlat;
        FoldedSpeaker = foldedSpeaker;
        FoldedName = foldedName;
        DayOrdinal = dayOrdinal;
    }

    public string FoldedFlat { get; }
    public string FoldedSpeaker { get; }
    public string FoldedName { get; }
    public int DayOrdinal { get; }
}
