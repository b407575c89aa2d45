/*
 * Turns diarized segments into subtitle text. ToSrt and ToVtt each sort a copy of the segments by
 * start time and write one cue per segment, so the caller's list order does not matter. Each
 * formats its cue times through the matching time formatter, and the two formatters share the same
 * millisecond arithmetic. Every cue, including the last, ends with a blank line.
 */
using System.Globalization;
using System.Text;
using VelviRo.Core.Models;

namespace VelviRo.Core.Utilities;

/// <summary>
/// SRT and WebVTT formatters. The .srt path uses comma-decimal seconds while the
/// .vtt path uses dot-decimal and a WEBVTT header.
///
/// A segment's translated text, when present, goes on the line beneath the original, and
/// a speaker name is added when the caller passes speaker profiles.
/// </summary>
public static class SubtitleFormatter
{
    public static string ToSrt(IReadOnlyList<DiarizedSegment> segments, IReadOnlyList<SpeakerProfile>? speakers = null)
    {
        var sb = new StringBuilder();
        // OrderBy is stable, so segments with equal start times keep their input order.
        var sorted = segments.OrderBy(s => s.StartTime).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            var seg = sorted[i];
            // The first profile with a matching Id wins; no match or an empty name leaves the line
            // unprefixed.
            string? speakerName = speakers?.FirstOrDefault(s => s.Id == seg.SpeakerId)?.Name;
            // Cue numbers count from 1 in sorted order, not in the segment's input position.
            sb.Append(i + 1).Append('\n');
            sb.Append(FormatSrtTime(seg.StartTime)).Append(" --> ").Append(FormatSrtTime(seg.EndTime)).Append('\n');
            if (!string.IsNullOrEmpty(speakerName)) { sb.Append(speakerName).Append(": "); }
            sb.Append(seg.Text);
            if (!string.IsNullOrEmpty(seg.TranslatedText)) { sb.Append('\n').Append(seg.TranslatedText); }
            sb.Append("\n\n");
        }
        return sb.ToString();
    }

    public static string ToVtt(IReadOnlyList<DiarizedSegment> segments, IReadOnlyList<SpeakerProfile>? speakers = null)
    {
        var sb = new StringBuilder();
        sb.Append("WEBVTT\n\n");
        var sorted = segments.OrderBy(s => s.StartTime).ToList();
        for (int i = 0; i < sorted.Count; i++)
        {
            var seg = sorted[i];
            string? speakerName = speakers?.FirstOrDefault(s => s.Id == seg.SpeakerId)?.Name;
            sb.Append(FormatVttTime(seg.StartTime)).Append(" --> ").Append(FormatVttTime(seg.EndTime)).Append('\n');
            // WebVTT carries the speaker as a voice tag instead of the SRT "Name: " prefix.
            if (!string.IsNullOrEmpty(speakerName)) { sb.Append("<v ").Append(speakerName).Append('>'); }
            sb.Append(seg.Text);
            if (!string.IsNullOrEmpty(seg.TranslatedText)) { sb.Append('\n').Append(seg.TranslatedText); }
            sb.Append("\n\n");
        }
        return sb.ToString();
    }

    public static string FormatSrtTime(double seconds)
    {
        if (seconds < 0) seconds = 0;
        // Negative times clamp to zero, and the value rounds to whole milliseconds before
        // splitting, e.g. 3725.4567 s gives 3725457 ms and "01:02:05,457".
        long totalMs = (long)Math.Round(seconds * 1000);
        // Hours do not wrap at 24, and D2 only sets a minimum width, so long recordings keep their
        // full hour count.
        long hours = totalMs / 3_600_000;
        long minutes = (totalMs % 3_600_000) / 60_000;
        long secs = (totalMs % 60_000) / 1000;
        long ms = totalMs % 1000;
        return string.Format(CultureInfo.InvariantCulture,
            "{0:D2}:{1:D2}:{2:D2},{3:D3}", hours, minutes, secs, ms);
    }

    public static string FormatVttTime(double seconds)
    {
        if (seconds < 0) seconds = 0;
        long totalMs = (long)Math.Round(seconds * 1000);
        long hours = totalMs / 3_600_000;
        long minutes = (totalMs % 3_600_000) / 60_000;
        long secs = (totalMs % 60_000) / 1000;
        long ms = totalMs % 1000;
        return string.Format(CultureInfo.InvariantCulture,
            "{0:D2}:{1:D2}:{2:D2}.{3:D3}", hours, minutes, secs, ms);
    }
}
