using VelviRo.Core.Audio;
namespace VelviRo.Core.Transcription;

/// Multi-chunk language detection. For each 30 s chunk, sums the detector's probabilities into a running map, then ResolveTop picks the winner.
public sealed class LanguageDetector
{
    public string LastDetectionSummary { get; private set; } = string.Empty;

    // 30 s of 16 kHz audio; all detection math below aggregates across chunks of this size.
    public const int ChunkSamples = 480_000;

    private readonly Func<CancellationToken, Task<WhisperEngine>> _tinyEngineFactory;
    private WhisperEngine? _tinyEngine;
    private readonly SemaphoreSlim _loadGate = new(1, 1);

    public LanguageDetector(Func<CancellationToken, Task<WhisperEngine>> tinyEngineFactory)
    {
        _tinyEngineFactory = tinyEngineFactory;
    }

    public async Task<string?> DetectLanguageAsync(
        float[] samples,
        IReadOnlyList<string> preferredLanguages,
        int chunkCount = 3,
        CancellationToken cancellationToken = default)
    {
        string? preferredFirst = preferredLanguages.Count > 0 ? preferredLanguages[0] : null;

        // Clips under one second of 16 kHz audio (16,000 samples) skip detection and return the
        // first preferred language, or null when none is given.
        if (samples.Length < 16_000)
        {
            LastDetectionSummary = "skipped (audio too short)";
            return preferredFirst;
        }
        var engine = await EnsureTinyEngineAsync(cancellationToken).ConfigureAwait(false);
        if (engine == null)
        {
            LastDetectionSummary = "skipped (tiny model unavailable)";
            return preferredFirst;
        }

        // Values below 1 are raised to 1, so a zero or negative chunkCount still yields one
        // window.
        var chunks = PickChunks(samples, Math.Max(1, chunkCount));
        if (chunks.Count == 0)
        {
            LastDetectionSummary = "skipped (no usable chunks after RMS gating)";
            return preferredFirst;
        }

        var summed = new Dictionary<string, float>();
        int contributing = 0;
        foreach (var chunk in chunks)
        {
            var probs = await engine.LanguageProbabilitiesAsync(chunk, cancellationToken)
                .ConfigureAwait(false);
            // A chunk that returns no probabilities is left out of the count, so averages divide
            // only by chunks that answered.
            if (probs.Count == 0)
            {
                continue;
            }
            contributing++;
            foreach (var (lang, prob) in probs)
            {
                // TryGetValue leaves existing at 0 for a language not yet seen, so the first
                // probability starts the sum.
                summed.TryGetValue(lang, out var existing);
                summed[lang] = existing + prob;
            }
        }

        if (contributing == 0)
        {
            LastDetectionSummary = "failed (no chunk produced probabilities)";
            return preferredFirst;
        }

        // Sums are divided by contributing rather than chunks.Count; e.g. 1.2 summed over 2
        // answering chunks averages 0.6.
        var picked = ResolveTop(summed, preferredLanguages, contributing);
        LastDetectionSummary = BuildSummary(summed, contributing, picked);
        return picked;
    }

    // Falls back to the first preferred language when the top pick averages below minConfidence per chunk. With a single preferred language, another language wins only when its per-chunk average reaches singlePreferredOverrideThreshold.
    public static string? ResolveTop(
        IReadOnlyDictionary<string, float> summed,
        IReadOnlyList<string> preferredLanguages,
        int chunkCount,
        float minConfidence = 0.2f,
        float singlePreferredOverrideThreshold = 0.5f)
    {
        // Guards the averaging division below against zero.
        if (chunkCount <= 0)
        {
            return preferredLanguages.Count > 0 ? preferredLanguages[0] : null;
        }

        List<(string Lang, float Summed)> ranked;
        if (preferredLanguages.Count == 1)
        {
            // Single preferred: promote global argmax when override threshold clears, else keep preferred.
            var topAny = summed.OrderByDescending(kv => kv.Value).FirstOrDefault();
            // FirstOrDefault on an empty map gives a default pair with a null key, so an empty map
            // keeps the preferred language.
            if (!string.IsNullOrEmpty(topAny.Key))
            {
                float avgAny = topAny.Value / chunkCount;
                // E.g. with 3 chunks, a non-preferred language summing 1.6 averages 0.53 and
                // clears the default 0.5 override.
                if (topAny.Key != preferredLanguages[0] && avgAny >= singlePreferredOverrideThreshold)
                {
                    return topAny.Key;
                }
            }
            return preferredLanguages[0];
        }
        else if (preferredLanguages.Count == 0)
        {
            // No preferred list: argmax over all entries.
            ranked = summed
                .OrderByDescending(kv => kv.Value)
                .Select(kv => (kv.Key, kv.Value))
                .ToList();
        }
        else
        {
            // Multi-preferred: argmax within the preferred set only.
            ranked = preferredLanguages
                .Select(lang => (lang, summed.TryGetValue(lang, out var sum) ? sum : 0f))
                .OrderByDescending(t => t.Item2)
                .ToList();
        }

        // Reached only with no preferred list and an empty map, which returns null.
        if (ranked.Count == 0) return preferredLanguages.Count > 0 ? preferredLanguages[0] : null;

        // Average-prob gate — per-chunk avg below minConfidence falls back to preferred.
        var top = ranked[0];
        float topAvg = top.Item2 / chunkCount;
        // With no preferred list the weak top pick is still returned, since there is nothing to
        // fall back to.
        if (topAvg < minConfidence && preferredLanguages.Count > 0) return preferredLanguages[0];

        return top.Lang;
    }

    // Audio up to 30 s is returned whole. Longer audio yields chunkCount 30 s windows spread evenly from 5 % to 95 % of the clip; windows with RMS below 0.005 are dropped.
    public static IReadOnlyList<float[]> PickChunks(float[] samples, int chunkCount)
    {
        int total = samples.Length;
        if (total <= ChunkSamples)
        {
            return new[] { samples };
        }
        var result = new List<float[]>(chunkCount);
        for (int i = 0; i < chunkCount; i++)
        {
            // E.g. 3 chunks use fractions 0.05, 0.5 and 0.95 of the span (total - ChunkSamples),
            // so the windows stay clear of the clip edges.
            double fraction = chunkCount == 1
                ? 0.5
                : 0.05 + 0.90 * i / (chunkCount - 1);
            int start = (int)((total - ChunkSamples) * fraction);
            // Clamping keeps the copy of ChunkSamples inside the array whatever the rounding of
            // start.
            start = Math.Max(0, Math.Min(total - ChunkSamples, start));
            var chunk = new float[ChunkSamples];
            Array.Copy(samples, start, chunk, 0, ChunkSamples);
            // Near-silent windows are dropped, so the result may be empty even when chunkCount is
            // positive.
            if (AudioGate.Rms(chunk) < 0.005f)
            {
                continue;
            }
            result.Add(chunk);
        }
        return result;
    }

    // First call performs the real init under _loadGate. Concurrent callers wait behind the gate then see the cached engine. Fast path lets every subsequent call skip the semaphore entirely.
    private async Task<WhisperEngine?> EnsureTinyEngineAsync(CancellationToken ct)
    {
        var cached = _tinyEngine;
        if (cached is not null && cached.IsModelLoaded)
        {
            // A loaded engine is returned without taking the semaphore.
            return _tinyEngine;
        }
        await _loadGate.WaitAsync(ct).ConfigureAwait(false);
        try
        {
            cached = _tinyEngine;
            // Checked again under the gate so a caller that waited does not run the factory a
            // second time.
            if (cached is not null && cached.IsModelLoaded)
            {
                return _tinyEngine;
            }
            // A factory exception propagates and leaves _tinyEngine unchanged, so the next call
            // tries again.
            cached = await _tinyEngineFactory(ct).ConfigureAwait(false);
            _tinyEngine = cached;
            return _tinyEngine;
        }
        finally
        {
            _loadGate.Release();
        }
    }

    private static string BuildSummary(IReadOnlyDictionary<string, float> summed, int chunkCount, string? picked)
    {
        var top = summed
            .OrderByDescending(kv => kv.Value)
            .Take(4)
            .Select(kv => $"{kv.Key}:{kv.Value / chunkCount:F2}")
            .ToList();
        return $"picked '{picked ?? "(none)"}' over {chunkCount} chunks — {string.Join(" ", top)}";
    }
}
