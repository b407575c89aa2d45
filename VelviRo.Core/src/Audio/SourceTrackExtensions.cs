/*
 * Maps SourceTrack to and from the strings "mic" and "system"; any other enum value is written as
 * "system", while unknown or null strings read back as null.
 */
namespace VelviRo.Core.Audio;

/// <summary>
/// Wire-string helpers for SourceTrack.
/// </summary>
public static class SourceTrackExtensions
{
    public static string ToWireString(this SourceTrack track) => track switch
    {
        SourceTrack.Mic => "mic",
        SourceTrack.System => "system",
        _ => "system",
    };

    public static SourceTrack? FromWireString(string? s) => s switch
    {
        "mic" => SourceTrack.Mic,
        "system" => SourceTrack.System,
        _ => null,
    };
}
