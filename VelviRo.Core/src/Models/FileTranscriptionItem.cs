/*
 * Stores one transcribed file's name, text, UTC timestamp and length in seconds, and derives
 * display strings that JSON serialization skips.
 */
using System.Text.Json.Serialization;
using VelviRo.Core.Utilities;

namespace VelviRo.Core.Models;

public sealed class FileTranscriptionItem
{
    public Guid Id { get; set; } = Guid.NewGuid();
    public string FileName { get; set; } = string.Empty;
    public string Text { get; set; } = string.Empty;
    public DateTime Timestamp { get; set; } = DateTime.UtcNow;
    public double DurationSeconds { get; set; }

    [JsonIgnore]
    public string Preview
    {
        get
        {
            // Takes the first non-empty line; empty text falls back to itself. A 75-character line
            // becomes its first 60 characters plus "...".
            var firstLine = Text.Split('\n', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? Text;
            return firstLine.Length > 60 ? firstLine[..60] + "..." : firstLine;
        }
    }

    [JsonIgnore]
    public string FormattedTime => DisplayDates.FormattedTime(Timestamp);

    [JsonIgnore]
    public string FormattedDuration =>
        DurationSeconds >= 60
            ? $"{(int)DurationSeconds / 60}m {(int)DurationSeconds % 60}s"
            : $"{(int)DurationSeconds % 60}s";
}
