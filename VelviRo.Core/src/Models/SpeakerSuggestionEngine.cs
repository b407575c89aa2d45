/*
 * Suggests, for each diarization cluster not already confirmed, the best-scoring renamed
 * persistent speaker, scoring by the dot product of the cluster centroid with the speaker's
 * embedding. Speakers claimed by a confirmed cluster or an earlier suggestion are skipped, so each
 * speaker is suggested at most once per call, and the dictionary's enumeration order decides which
 * cluster wins a contested speaker. A match needs at least the soft threshold; the hard threshold
 * only sets the label.
 */
using System.Linq;

namespace VelviRo.Core.Models;

/// <summary>
/// On-device speaker recognition. Given the current diarization's
/// per-cluster centroids, suggests a match against any user-renamed
/// PersistentSpeaker whose embedding similarity reaches the soft match threshold.
/// </summary>
public static class SpeakerSuggestionEngine {
    public const float HardMatchThreshold = 0.55f;
    public const float SoftMatchThreshold = 0.45f;

    public enum SuggestionStrength { Hard, Soft }

    public sealed class SpeakerSuggestion {
        public required int ClusterId { get; init; }
        public required Guid PersistentSpeakerId { get; init; }
        public required string DisplayName { get; init; }
        public required float Similarity { get; init; }
        public required SuggestionStrength Strength { get; init; }
    }

    public static Dictionary<int, SpeakerSuggestion> BuildSuggestions(
        IReadOnlyDictionary<int, float[]> centroidsByCluster,
        IReadOnlyDictionary<int, Guid>? confirmedClusters = null,
        PersistentSpeakerStore? store = null) {
        store ??= PersistentSpeakerStore.Shared;
        // Only speakers the user renamed, with a non-empty name and embedding, can be suggested.
        var known = store.Speakers.Where(s => s.UserRenamed && !string.IsNullOrEmpty(s.DisplayName) && s.Embedding.Length > 0).ToList();
        var results = new Dictionary<int, SpeakerSuggestion>();
        var usedIds = new HashSet<Guid>(confirmedClusters?.Values ?? Enumerable.Empty<Guid>());
        foreach (var (clusterId, centroid) in centroidsByCluster) {
            // Confirmed clusters get no suggestion; their speakers were already reserved in
            // usedIds.
            if (confirmedClusters?.ContainsKey(clusterId) == true) continue;
            float best = float.NegativeInfinity;
            PersistentSpeaker? bestMatch = null;
            foreach (var sp in known) {
                if (usedIds.Contains(sp.Id)) continue;
                // A speaker with a different embedding length is skipped rather than scored on a
                // partial overlap.
                if (sp.Embedding.Length != centroid.Length) continue;
                float sim = Dot(centroid, sp.Embedding);
                // Strict comparison keeps the earlier speaker in store order on a tie.
                if (sim > best) { best = sim; bestMatch = sp; }
            }
            // For example, 0.50 is kept as Soft, 0.60 as Hard, and 0.40 is dropped.
            if (bestMatch is null || best < SoftMatchThreshold) continue;
            results[clusterId] = new SpeakerSuggestion {
                ClusterId = clusterId,
                PersistentSpeakerId = bestMatch.Id,
                DisplayName = bestMatch.DisplayName,
                Similarity = best,
                Strength = best >= HardMatchThreshold ? SuggestionStrength.Hard : SuggestionStrength.Soft,
            };
            usedIds.Add(bestMatch.Id);
        }
        return results;
    }

    private static float Dot(float[] a, float[] b) {
        // N validated upstream by caller; defend anyway against short arrays.
        int n = Math.Min(a.Length, b.Length);
        float d = 0;
        // Sums products over the shorter length with no normalization applied here.
        for (int i = 0; i < n; i++) d += a[i] * b[i];
        return d;
    }
}
