namespace VelviRo.Core.Transcription;

/// <summary>
/// Detects the most likely language for each speech region independently by running
/// per-region language detection on each region's audio slice.
/// </summary>
public sealed class PerRegionLanguageDetector
{
    private readonly LanguageDetector _detector;

    public PerRegionLanguageDetector(LanguageDetector detector) => _detector = detector;

    /// <summary>
    /// For each region, calls <see cref="LanguageDetector.DetectLanguageAsync"/> on a slice
    /// of the audio and returns the winning language per region. Regions shorter than
    /// one second (16000 samples) get the first preferred language directly
    /// without running detection.
    /// </summary>
    public async Task<IReadOnlyList<string?>> DetectAsync(float[] samples, IReadOnlyList<(int From, int To)> regions, IReadOnlyList<string> preferredLanguages, int chunkCount = 3, CancellationToken cancellationToken = default)
    {
        var results = new string?[regions.Count];

        if (regions.Count == 0)
            return results;

        // With one preferred language there is nothing to choose between, so detection is skipped
        // for every region.
        if (preferredLanguages.Count == 1)
        {
            for (var i = 0; i < regions.Count; i++)
                results[i] = preferredLanguages[0];
            return results;
        }

        for (var i = 0; i < regions.Count; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var (from, to) = regions[i];
            // Region bounds are clamped to the sample buffer so the copy below stays in range; a
            // region past the end may end up shorter than it was given.
            if (from < 0) from = 0;
            if (to > samples.Length) to = samples.Length;

            var len = to - from;
            // Slices under one second at 16 kHz fall back to the first preferred language, or null
            // when no languages are preferred.
            if (len < 16000) // < 1 second
            {
                results[i] = preferredLanguages.Count > 0 ? preferredLanguages[0] : null;
                continue;
            }

            var sliced = new float[len];
            Array.Copy(samples, from, sliced, 0, len);
            results[i] = await _detector.DetectLanguageAsync(sliced, preferredLanguages, chunkCount, cancellationToken).ConfigureAwait(false);
        }

        return results;
    }
}
