/*
 * Derives the ordered audio and video extension lists and their display lines once, during static
 * initialization, from the accepted-extension set in AudioFileProcessor. Build walks each fixed
 * order list and keeps only the entries the set accepts. For audio it then appends the lowercased
 * leftovers in ordinal order. Join labels each entry and joins them with Separator. Static
 * initializers run in textual order, so the two order arrays must stay above the properties that
 * call Build, or Build would read null arrays.
 */
using VelviRo.Core.Audio;

namespace VelviRo.Core.Utilities;

/// <summary>
/// The audio and video file extensions VelviRo accepts, and the two lines of it
/// that the UI prints to describe them.
///
/// The capability is <see cref="AudioFileProcessor.SupportedExtensions"/>. That is
/// a set, and a set has no order, so the order belongs here.
///
/// Each line orders its extensions by a fixed list and drops the ones the
/// capability does not have. Accepted extensions that neither list names are
/// appended to the audio line in ordinal order.
/// </summary>
public static class SupportedMediaFormats
{
    /// <summary>
    /// The familiar extensions first, the rest after them in an order chosen for
    /// reading.
    /// </summary>
    private static readonly string[] s_audioOrder =
        [".wav", ".mp3", ".m4a", ".flac", ".ogg", ".aiff", ".aif", ".caf", ".wma"];

    private static readonly string[] s_videoOrder =
        [".mp4", ".mov", ".m4v", ".mkv", ".webm", ".avi", ".wmv"];

    /// <summary>
    /// Example: if the set held .mp3, .opus and .wav, this list is .wav, .mp3, .opus, because the
    /// fixed order puts .wav first and .opus, named by neither list, goes last.
    /// </summary>
    public static IReadOnlyList<string> AudioExtensions { get; } = Build(isVideo: false);
    public static IReadOnlyList<string> VideoExtensions { get; } = Build(isVideo: true);

    /// <summary>
    /// This relies on AudioExtensions being set already, which holds because it is declared above;
    /// Separator is a const, so where it is declared does not matter.
    /// </summary>
    public static string AudioLine { get; } = $"Audio: {Join(AudioExtensions)}";
    public static string VideoLine { get; } = $"Video: {Join(VideoExtensions)}";

    /// <summary>
    /// Every accepted extension that neither ordering list names.
    /// </summary>
    internal static IReadOnlyList<string> Unplaced { get; } = AudioFileProcessor.SupportedExtensions
        .Select(e => e.ToLowerInvariant())
        .Where(e => !s_audioOrder.Contains(e) && !s_videoOrder.Contains(e))
        .OrderBy(e => e, StringComparer.Ordinal)
        .ToArray();

    /// <summary>
    /// Extensions a line names that the capability does not accept.
    /// </summary>
    internal static IReadOnlyList<string> PlacedButNotAccepted { get; }
        = s_audioOrder.Concat(s_videoOrder).Where(e => !AudioFileProcessor.SupportedExtensions.Contains(e)).ToArray();

    private static IReadOnlyList<string> Build(bool isVideo)
    {
        var accepted = AudioFileProcessor.SupportedExtensions;
        // Membership is decided by the set's own Contains and order by the fixed list, so an entry
        // the set lacks is dropped without notice.
        var extensions = (isVideo ? s_videoOrder : s_audioOrder).Where(accepted.Contains).ToList();
        // Only the audio line takes the leftovers, so an unlisted video extension still appears,
        // under Audio.
        if (!isVideo)
        {
            // Accepted extensions that neither list names go to the end of the audio line.
            extensions.AddRange(accepted
                .Select(e => e.ToLowerInvariant())
                .Where(e => !s_audioOrder.Contains(e) && !s_videoOrder.Contains(e))
                .OrderBy(e => e, StringComparer.Ordinal));
        }
        return extensions;
    }

    private static string Join(IEnumerable<string> extensions) => string.Join(Separator, extensions.Select(Label));

    /// <summary>
    /// The separator placed between extensions in a line.
    /// </summary>
    public const string Separator = " · ";

    /// <summary>One extension as the line spells it: ".mp4" becomes "MP4".</summary>
    public static string Label(string extension) => extension.TrimStart('.').ToUpperInvariant();
}
