namespace VelviRo.Core.Audio;

/// <summary>
/// What saving the video did, as plain wording for the log and the tray. <paramref name="Saved"/> is
/// whether the two files became <paramref name="FinalPath"/> and the temporary file was removed; when
/// it is not, <paramref name="Problem"/> says why and the audio and the capture video stand. The
/// timings are printed so the end of a save is never silence.
/// </summary>
public sealed record VideoSaveResult(bool Saved, string FinalPath, string TempPath, bool TempKept,
    TimeSpan MergeTime, RemuxCounts Counts, TimeSpan Duration, string Problem)
{
    /// <summary>One observation line for the save: its result, timings, and counts.</summary>
    public string Describe()
    {
        string name = Path.GetFileName(FinalPath), temp = Path.GetFileName(TempPath);
        // Invariant culture keeps the decimal point a dot whatever the machine's locale, so 12.345
        // seconds always reads "12.3 s" in the log.
        string took = FormattableString.Invariant($"{MergeTime.TotalSeconds:F1} s");
        if (Saved)
        {
            // Both counts come from Counts, so the line reports what the remux wrote rather than
            // anything re-measured here.
            return $"video saved: {name} made from the capture's video ({Counts.VideoSamples} samples, not re-encoded) " +
                $"and the audio ({Counts.AudioChunks} one-second chunks) in {took}; " +
                FormattableString.Invariant($"{Duration.TotalSeconds:F2} s long") +
                (TempKept ? $"; {temp} could not be removed and stays beside it" : $"; {temp} removed");
        }

        // On failure the line drops counts and duration and names the temporary file, since that
        // is where the capture's video remains.
        return $"video NOT saved as {name} after {took}: {Problem}; the capture's video stays as {temp}";
    }
}
