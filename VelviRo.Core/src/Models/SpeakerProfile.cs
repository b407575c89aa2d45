namespace VelviRo.Core.Models;

/// <summary>
/// A speaker cluster of one recording as shown to the user: its cluster id, display name
/// and colour.
/// </summary>
public sealed class SpeakerProfile
{
    private static readonly string[] DefaultColors =
        ["#4E79A7", "#F28E2B", "#59A14F", "#E15759", "#B07AA1", "#76B7B2", "#EDC948", "#FF9DA7"];

    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
    public string Color { get; set; } = string.Empty;

    /// <summary>The palette colour for a cluster id; ids past the palette wrap around.</summary>
    public static string GetDefaultColor(int id) => DefaultColors[((id % DefaultColors.Length) + DefaultColors.Length) % DefaultColors.Length];
}
