/*
 * Labels each Whisper transcript segment with the speaker whose diarization segment overlaps it
 * longest, keeping Whisper's own timing and text and dropping segments whose best overlap is below
 * the threshold.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelviRo.Core.Models;

public static class WhisperFirstMapper
{
    public readonly record struct WhisperSegment(double StartTime, double EndTime, string Text);
    public readonly record struct DiarizationSegment(double StartTime, double EndTime, int SpeakerId);

    public static IReadOnlyList<DiarizedSegment> Map(
        IReadOnlyList<WhisperSegment> whisperSegments,
        IReadOnlyList<DiarizationSegment> diarizationSegments,
        double minOverlapSeconds = 0.05)
    {
        // If either list is empty, the result is empty.
        if (whisperSegments.Count == 0 || diarizationSegments.Count == 0)
            return Array.Empty<DiarizedSegment>();

        // Sort diarization segments by StartTime once; the inner loop stops as soon as
        // a segment starts after the current Whisper segment ends.
        var sorted = diarizationSegments.OrderBy(d => d.StartTime).ToList();

        var result = new List<DiarizedSegment>(whisperSegments.Count);

        foreach (var ws in whisperSegments)
        {
            int    bestSpeaker = -1;
            double bestOverlap = 0;

            foreach (var ds in sorted)
            {
                if (ds.EndTime <= ws.StartTime)
                    continue; // ends before this segment — keep walking
                if (ds.StartTime >= ws.EndTime)
                    break;    // sorted by start: nothing later can overlap either

                // For example, a Whisper segment from 2.0 to 5.0 and a diarization segment from
                // 4.0 to 7.0 give 5.0 - 4.0 = 1.0 seconds.
                double overlap = Math.Min(ws.EndTime, ds.EndTime) - Math.Max(ws.StartTime, ds.StartTime);
                // The comparison is strict, so on a tie the earlier-starting speaker wins.
                if (overlap > bestOverlap)
                {
                    bestOverlap = overlap;
                    bestSpeaker = ds.SpeakerId;
                }
            }

            // With a threshold of zero or less, a segment with no overlap is kept with speaker -1.
            if (bestOverlap < minOverlapSeconds)
                continue;

            result.Add(new DiarizedSegment
            {
                SpeakerId = bestSpeaker,
                StartTime = ws.StartTime,
                EndTime   = ws.EndTime,
                Text      = ws.Text,
            });
        }

        return result;
    }
}
