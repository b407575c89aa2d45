namespace VelviRo.Core.Models;

/// <summary>
/// Drops the loops a decoder falls into: a segment whose words already appear
/// <c>maxRepeats</c> times among the <c>window</c> segments kept before it.
/// </summary>
public static class RepetitionSuppressor
{
    public static List<DiarizedSegment> Suppress(List<DiarizedSegment> segments, int window, int maxRepeats)
    {
        var kept = new List<DiarizedSegment>(segments.Count);
        var recent = new Queue<string>();
        foreach (var segment in segments)
        {
            var key = new string(segment.Text.Where(char.IsLetterOrDigit).Select(char.ToLowerInvariant).ToArray());
            if (key.Length > 0 && recent.Count(r => r == key) >= maxRepeats) continue;
            kept.Add(segment);
            recent.Enqueue(key);
            if (recent.Count > window) recent.Dequeue();
        }
        return kept;
    }
}
