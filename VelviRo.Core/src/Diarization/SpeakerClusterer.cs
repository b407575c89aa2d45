/*
 * Turns a list of speaker embeddings into per-embedding speaker labels and a speaker count.
 * Cluster handles zero and one embedding itself and routes every other input to one of four
 * strategies. The spectral path is the hub: PrepareClusteringVectors gives unit vectors and a flat
 * n×n cosine-distance matrix, BuildDendrogram records complete-linkage merges, and the Laplacian
 * spectrum and silhouette scores choose K for CutDendrogramAtK. The two-pass and VBx paths both
 * run the spectral path first and then refine or replace its labels. The threshold path clusters
 * greedily in input order and then merges centroids. The public properties are read during each
 * call, and progress and fallbacks are reported through SpeakerDiarizer.Diagnostic when it is set.
 */
namespace VelviRo.Core.Diarization;

using VelviRo.Core.Models;

/// <summary>
/// Clusters speaker embeddings to determine the number of speakers and assign cluster labels.
/// 
/// Four approaches are available (one per DiarizationMethod value):
/// 
/// 1. SPECTRAL — Builds an agglomerative dendrogram from pairwise cosine
/// distances and an affinity matrix with a self-tuning Gaussian scale, computes
/// the normalized graph Laplacian and its eigenvalues, picks the speaker count
/// from the eigengap with a silhouette check, and cuts the dendrogram at that count.
/// 
/// 2. COSINE THRESHOLD (online algorithm) — Greedy online clustering. Each embedding
/// is compared against existing speaker centroids. If the cosine distance is below
/// the threshold, it is assigned to that speaker. Otherwise a new speaker is created.
/// Similar centroids are merged afterwards.
///
/// 3. TWO-PASS REFINEMENT — Spectral pass followed by a centroid refinement pass that
/// re-examines assignments.
///
/// 4. VBx — Variational Bayes clustering of the embeddings, seeded with the
/// spectral speaker count, falling back to the spectral result when it collapses.
/// </summary>
public sealed class SpeakerClusterer
{
    /// <summary>Clustering threshold. Scales the linkage, assignment and merge thresholds.</summary>
    public float Threshold { get; set; } = 0.55f;

    /// <summary>Maximum number of speakers to detect.</summary>
    public int MaxSpeakers { get; set; } = 21;

    /// <summary>
    /// Fixed speaker count, when known.
    /// </summary>
    public int? FixedSpeakerCount { get; set; }

    /// <summary>
    /// Pairs of embedding indices that came from regions where two speakers were
    /// talking at once. Passed through to VBx as cannot-link constraints.
    /// Null or empty when there are none.
    /// </summary>
    public IReadOnlyList<(int A, int B)>? CannotLink { get; set; }

    /// <summary>
    /// Process-wide Random.Shared instance, read only by KMeans seeding, so KMeans labels can
    /// differ from run to run for the same input.
    /// </summary>
    private static Random Rng => Random.Shared;

    /// <summary>
    /// Clusters embeddings using the specified method and returns cluster assignments.
    /// </summary>
    public ClusterResult Cluster(
        IReadOnlyList<SpeakerEmbedding> embeddings,
        DiarizationMethod method = DiarizationMethod.Spectral)
    {
        // Zero and one embedding are answered here without touching the vectors, so the strategies
        // below can assume at least two embeddings. Zero gives no labels and a count of 0, and one
        // gives label 0 and a count of 1.
        var n = embeddings.Count;

        if (n == 0)
            return new ClusterResult(Array.Empty<int>(), 0);

        if (n == 1)
            return new ClusterResult(new[] { 0 }, 1);

        // Any DiarizationMethod value not listed falls back to the spectral path.
        return method switch
        {
            DiarizationMethod.Spectral => ClusterSpectral(embeddings),
            DiarizationMethod.CosineThreshold => ClusterCosineThreshold(embeddings),
            DiarizationMethod.TwoPassRefinement => ClusterTwoPassRefinement(embeddings),
            DiarizationMethod.Vbx => ClusterVbx(embeddings),
            _ => ClusterSpectral(embeddings)
        };
    }

    /// <summary>
    /// L2-normalizes the embeddings and builds the pairwise cosine-distance
    /// matrix. Also reports when mean-centring would collapse the embeddings.
    /// </summary>
    internal static (float[][] normalized, float[] distances) PrepareClusteringVectors(
        IReadOnlyList<SpeakerEmbedding> embeddings)
    {
        // Assumes at least one embedding and that every vector has the length of the first, since
        // dim comes from embeddings[0].
        var n = embeddings.Count;
        var dim = embeddings[0].Vector.Length;

        // The centred copies built here are handed to ClusterRecovery.CenteringIsSafe. The vectors
        // normalized further down start again from the original embeddings.
        var mean = new float[dim];
        for (var i = 0; i < n; i++)
        {
            for (var j = 0; j < dim; j++)
            {
                mean[j] += embeddings[i].Vector[j];
            }
        }

        for (var j = 0; j < dim; j++)
        {
            mean[j] /= n;
        }

        var centered = new float[n][];
        for (var i = 0; i < n; i++)
        {
            centered[i] = new float[dim];
            for (var j = 0; j < dim; j++)
            {
                centered[i][j] = embeddings[i].Vector[j] - mean[j];
            }
        }

        // When one speaker's segments dominate the recording, mean-centring
        // leaves every embedding near the origin.
        if (!ClusterRecovery.CenteringIsSafe(centered))
        {
            // Only a diagnostic is emitted, and clustering continues with the same vectors either
            // way.
            SpeakerDiarizer.Diagnostic?.Invoke(
                $"clustering: centring collapses {n} embeddings toward the origin - " +
                "audio may be a single voice");
        }

        var normalized = new float[n][];
        for (var i = 0; i < n; i++)
        {
            // Each vector is cloned so the caller's embedding arrays are not scaled in place. A
            // vector with norm at or below 1e-10 is kept unscaled, so an all-zero embedding stays
            // zero and gets cosine distance 1 to everything.
            var vec = (float[])embeddings[i].Vector.Clone();
            float norm = 0f;
            for (var j = 0; j < dim; j++)
            {
                norm += vec[j] * vec[j];
            }

            norm = MathF.Sqrt(norm);
            if (norm > 1e-10f)
            {
                for (var j = 0; j < dim; j++)
                {
                    vec[j] /= norm;
                }
            }

            normalized[i] = vec;
        }

        // Row-major n×n matrix indexed i*n+j, filled symmetrically from the upper triangle, with a
        // diagonal of 0. For unit vectors 1−cos runs from 0 for the same direction to 2 for
        // opposite ones, e.g. cos 0.8 gives 0.2.
        var distances = new float[n * n];
        for (var i = 0; i < n; i++)
        {
            for (var j = i + 1; j < n; j++)
            {
                var cos = DotProduct(normalized[i], normalized[j]);
                var dist = 1f - cos;
                distances[i * n + j] = dist;
                distances[j * n + i] = dist;
            }
        }

        return (normalized, distances);
    }

    /// <summary>
    /// Runs k-means on normalized vectors up to maxIterations, returning assignments.
    /// </summary>
    private static int[] RefineByCentroids(
        IReadOnlyList<float[]> vectors,
        int[] assignments,
        int k,
        int maxIterations = 8)
    {
        // Returns the input array itself, not a copy, when there are fewer than two clusters, no
        // more vectors than clusters, or a label array whose length does not match.
        if (k < 2 || vectors.Count <= k || assignments.Length != vectors.Count)
        {
            return assignments;
        }

        var dim = vectors[0].Length;
        // Vectors are L2-normalized again so the centroid dot products below are cosines. A
        // zero-norm vector is referenced as-is rather than copied.
        var normalized = new float[vectors.Count][];
        for (var i = 0; i < vectors.Count; i++)
        {
            var raw = vectors[i];
            float norm = 0f;
            for (var j = 0; j < dim; j++)
            {
                norm += raw[j] * raw[j];
            }

            norm = MathF.Sqrt(norm);
            if (norm > 0f)
            {
                var unit = new float[dim];
                for (var j = 0; j < dim; j++)
                {
                    unit[j] = raw[j] / norm;
                }

                normalized[i] = unit;
            }
            else
            {
                normalized[i] = raw;
            }
        }

        // Works on a clone so the caller's array is left unchanged. Each pass recomputes centroids
        // from current and then reassigns every point to the most similar non-empty centroid.
        var current = (int[])assignments.Clone();
        for (var iter = 0; iter < maxIterations; iter++)
        {
            var centroids = new float[k][];
            for (var c = 0; c < k; c++)
            {
                centroids[c] = new float[dim];
            }

            var counts = new int[k];
            for (var i = 0; i < current.Length; i++)
            {
                // Labels outside [0, k) add to no centroid, but the point is still reassigned
                // below.
                var c = current[i];
                if (c >= 0 && c < k)
                {
                    for (var j = 0; j < dim; j++)
                    {
                        centroids[c][j] += normalized[i][j];
                    }

                    counts[c]++;
                }
            }

            for (var c = 0; c < k; c++)
            {
                if (counts[c] == 0)
                {
                    continue;
                }

                // Each centroid becomes the mean of its members rescaled to unit length, so the
                // dot product in the assignment step is a cosine similarity.
                float mx = 0f;
                for (var j = 0; j < dim; j++)
                {
                    centroids[c][j] /= counts[c];
                    mx += centroids[c][j] * centroids[c][j];
                }

                mx = MathF.Sqrt(mx);
                if (mx > 0f)
                {
                    for (var j = 0; j < dim; j++)
                    {
                        centroids[c][j] /= mx;
                    }
                }
            }

            var updated = (int[])current.Clone();
            var changes = 0;
            for (var i = 0; i < normalized.Length; i++)
            {
                // Empty clusters are never candidates, so the starting label only survives if all
                // k clusters are empty. Ties keep the lower cluster index because the comparison
                // is strict.
                var best = current[i];
                var bestSim = float.NegativeInfinity;
                for (var c = 0; c < k; c++)
                {
                    if (counts[c] == 0)
                    {
                        continue;
                    }

                    float sim = 0f;
                    for (var j = 0; j < dim; j++)
                    {
                        sim += normalized[i][j] * centroids[c][j];
                    }

                    if (sim > bestSim)
                    {
                        bestSim = sim;
                        best = c;
                    }
                }

                if (best != current[i])
                {
                    changes++;
                }

                updated[i] = best;
            }

            // Counts the distinct labels after the pass. With k=3 and updated labels {0,0,2,2} the
            // value is 2, and the labels from before this pass are returned, which on the first
            // pass is an unchanged copy of the input.
            var emptied = updated.Distinct().Count();
            if (emptied < k)
            {
                // Keep the previous labels when an iteration empties a cluster.
                SpeakerDiarizer.Diagnostic?.Invoke(
                    $"clustering: centroid refinement emptied a cluster ({emptied} of K={k}) - " +
                    "keeping the dendrogram cut");
                return current;
            }

            current = updated;
            // A pass that moves no point ends the loop; otherwise it stops after maxIterations
            // passes, 8 by default.
            if (changes == 0)
            {
                SpeakerDiarizer.Diagnostic?.Invoke(
                    $"clustering: centroid refinement converged after {iter + 1} pass(es)");
                break;
            }
        }

        return current;
    }

    /// <summary>
    /// Re-clusters with spectral k-means when the assignments are imbalanced,
    /// otherwise leaves the original assignments untouched.
    /// </summary>
    private static int[] RecoverIfImbalanced(
        int[] assignments,
        IReadOnlyList<float[]> vectors,
        int expectedK)
    {
        // For K below 2, or when ClusterRecovery.IsImbalanced accepts the split, the same array
        // instance comes back untouched.
        if (expectedK < 2 || !ClusterRecovery.IsImbalanced(assignments, expectedK))
        {
            return assignments;
        }

        SpeakerDiarizer.Diagnostic?.Invoke(
            $"clustering: K={expectedK} collapsed into one dominant cluster - " +
            "re-clustering with spectral k-means");

        try
        {
            // The recovered labels are accepted only when they cover the same number of embeddings
            // and are no longer imbalanced. Every other outcome, including an exception from the
            // fallback, keeps the original assignments and logs why.
            var recovered = ClusterRecovery.SpectralKMeansFallback(vectors, expectedK, 0.5f);
            if (recovered.Length != assignments.Length)
            {
                return assignments;
            }

            if (ClusterRecovery.IsImbalanced(recovered, expectedK))
            {
                SpeakerDiarizer.Diagnostic?.Invoke(
                    "clustering: recovery still imbalanced - keeping the original split");
                return assignments;
            }

            return recovered;
        }
        catch (Exception ex)
        {
            SpeakerDiarizer.Diagnostic?.Invoke(
                $"clustering: recovery failed ({ex.Message}) - keeping the original split");
            return assignments;
        }
    }

    /// <summary>
    /// Apart from the two-embedding and fixed-count paths, the result is a dendrogram cut, so
    /// labels are dense 0..K−1 in order of first appearance. The n≤1 checks repeat those in Cluster
    /// because ClusterTwoPassRefinement and ClusterVbx call this method directly.
    /// </summary>
    private ClusterResult ClusterSpectral(IReadOnlyList<SpeakerEmbedding> embeddings)
    {
        var n = embeddings.Count;
        if (n == 0) return new ClusterResult(Array.Empty<int>(), 0);
        if (n == 1) return new ClusterResult(new[] { 0 }, 1);

        // A fixed count of 1 short-circuits everything, and all labels are 0.
        if (FixedSpeakerCount == 1)
        {
            return new ClusterResult(new int[n], 1);
        }

        // Two embeddings: use the fixed count, or a plain distance check.
        if (n == 2)
        {
            bool sameSpeaker;
            // Any fixed count below 2 (0 or negative) means one speaker. Without a fixed count the
            // dot product is taken on the embeddings as given, not on normalized copies, and a
            // cosine distance below 0.5 keeps the pair together: a dot of 0.7 gives 0.3 and one
            // speaker.
            if (FixedSpeakerCount is int fixedPair)
            {
                sameSpeaker = fixedPair < 2;
            }
            else
            {
                var pairCos = DotProduct(embeddings[0].Vector, embeddings[1].Vector);
                sameSpeaker = 1f - pairCos < 0.5f;
            }

            return new ClusterResult(sameSpeaker ? new int[2] : new[] { 0, 1 }, sameSpeaker ? 1 : 2);
        }

        // L2-normalize the vectors and build the pairwise cosine distances.
        var (normalized, distances) = PrepareClusteringVectors(embeddings);

        // Agglomerative clustering: repeatedly merge the two closest live
        // clusters and record every merge. The final labeling is a cut of
        // this dendrogram.
        var dendrogram = BuildDendrogram(distances, n);

        // Self-tuning linkage scale from the median distance to the nearest
        // (up to 7) neighbours.
        var neighbourCount = Math.Min(7, n - 1);
        // Each embedding contributes its neighbourCount smallest distances to the others. The
        // pooled list is sorted and element Count/2 is taken, e.g. n=4 gives 3 per row, 12 values
        // and index 6.
        var neighbourScratch = new List<float>(n * neighbourCount);
        for (var i = 0; i < n; i++)
        {
            var row = new List<float>(n - 1);
            for (var j = 0; j < n; j++)
            {
                if (j != i)
                {
                    row.Add(distances[i * n + j]);
                }
            }

            row.Sort();
            for (var k = 0; k < neighbourCount; k++)
            {
                neighbourScratch.Add(row[k]);
            }
        }

        neighbourScratch.Sort();
        var medianNnDist = neighbourScratch[neighbourScratch.Count / 2];
        // σ is 0.5–1.0× the median NN distance for Threshold 0.4–0.65, and
        // continues linearly above 0.65 (2× the median at Threshold = 0.9).
        var linkageFactor = Threshold <= 0.65f
            ? 0.5f + (Threshold - 0.4f) / 0.25f * 0.5f
            : 1.0f + (Threshold - 0.65f) / 0.25f * 1.0f;
        // The default Threshold 0.55 gives factor 0.5 + 0.15/0.25×0.5 = 0.8, and a median of 0.3
        // then gives σ = 0.24 and 2σ² = 0.1152. The 0.05 floor keeps σ positive when many
        // embeddings are near duplicates.
        var linkageScale = Math.Max(medianNnDist * linkageFactor, 0.05f);
        var twoSigmaSq = 2f * linkageScale * linkageScale;

        // Gaussian affinity from the cosine distances.
        var affinity = new float[n * n];
        // A(i,j) = exp(−d²/2σ²) with A(i,i) = 1. With σ = 0.24, a distance of 0.24 gives exp(−0.5)
        // ≈ 0.61 and a distance of 0.72 gives exp(−4.5) ≈ 0.011.
        for (var i = 0; i < n; i++)
        {
            affinity[i * n + i] = 1f;
            for (var j = i + 1; j < n; j++)
            {
                var d = distances[i * n + j];
                var auv = MathF.Exp(-(d * d) / twoSigmaSq);
                affinity[i * n + j] = auv;
                affinity[j * n + i] = auv;
            }
        }

        // Normalized graph Laplacian and its spectrum.
        var degree = new float[n];
        // The degree sum includes the diagonal 1 and non-negative affinities, so every degree is
        // at least 1.
        for (var i = 0; i < n; i++)
        {
            float s = 0f;
            for (var j = 0; j < n; j++)
            {
                s += affinity[i * n + j];
            }

            degree[i] = s;
        }

        // Symmetric normalized Laplacian L = I − D^−1/2 A D^−1/2. Its eigenvalues lie in [0, 2],
        // and the number near 0 tracks how many weakly connected groups the affinity graph has.
        var laplacian = MathNet.Numerics.LinearAlgebra.Matrix<double>.Build.Dense(n, n);
        for (var i = 0; i < n; i++)
        {
            var di = 1.0 / Math.Sqrt(Math.Max(degree[i], 1e-10));
            for (var j = 0; j < n; j++)
            {
                var dj = 1.0 / Math.Sqrt(Math.Max(degree[j], 1e-10));
                laplacian[i, j] = (i == j ? 1.0 : 0.0) - (di * affinity[i * n + j] * dj);
            }
        }

        double[] ev;
        try
        {
            // The decomposition yields complex eigenvalues; their real parts are kept and sorted
            // ascending so ev[0] is the smallest. Any failure switches to count selection from
            // dendrogram merge heights, which needs no eigenvalues.
            var evd = laplacian.Evd(MathNet.Numerics.LinearAlgebra.Symmetricity.Unknown);
            ev = Enumerable.Range(0, n).Select(i => evd.EigenValues[i].Real).OrderBy(v => v).ToArray();
        }
        catch (Exception ex)
        {
            SpeakerDiarizer.Diagnostic?.Invoke(
                $"clustering: eigendecomposition failed ({ex.Message}) - dendrogram-gap fallback");
            return ClusterByDendrogramGap(dendrogram, n, distances);
        }

        // A fixed count is clamped to [2, n], since 1 was handled above. The cut may then be
        // replaced by the imbalance recovery, and centroid refinement uses the number of distinct
        // labels actually present rather than the requested count.
        if (FixedSpeakerCount is int fixedSpeakerCount)
        {
            var expectedK = Math.Clamp(fixedSpeakerCount, 2, n);
            var cutK = RecoverIfImbalanced(
                CutDendrogramAtK(dendrogram, n, expectedK).SpeakerAssignments,
                normalized, expectedK);
            var cutKWithRecovery = cutK.Distinct().Count();
            return new ClusterResult(
                RefineByCentroids(normalized, cutK, cutKWithRecovery, maxIterations: 8),
                cutKWithRecovery);
        }

        // Eigengap ranking: the largest scaled spectral gap wins, with a
        // penalty that prefers smaller K.
        var maxK = Math.Min(MaxSpeakers, n / 2);
        // maxK caps K at half the embeddings, so 10 embeddings allow at most 5. With kk
        // eigenvalues below the gap, ev[kk]−ev[kk−1] is divided by 1 + 0.15(kk−2): a gap of 0.4
        // scores 0.4 at kk=2 but 0.4/1.3 ≈ 0.31 at kk=4. If the loop tests nothing (n=3 gives maxK
        // 1), bestK stays 2.
        var bestK = 2;
        var bestGap = float.NegativeInfinity;
        for (var k = 0; k < Math.Min(maxK, n - 1); k++)
        {
            var kk = k + 1;
            if (kk < 2)
            {
                continue;
            }

            var gap = (float)(ev[k + 1] - ev[k]);
            var gapScore = gap / (1f + ((kk - 2) * 0.15f));
            if (gapScore > bestGap)
            {
                bestGap = gapScore;
                bestK = kk;
            }
        }

        // Silhouette arbitration: the best-silhouette K over [2, MaxK]
        // replaces the eigengap K when it scores clearly better.
        const int cLow = 2;
        // Cuts the dendrogram at every K from 2 to min(MaxSpeakers, n/2), at least 2, keeping both
        // the best score and the score at the eigengap K. The eigengap choice is overridden only
        // when another K wins by more than 0.005: 0.412 against 0.405 switches, but 0.408 against
        // 0.405 does not.
        var silhouetteUpper = Math.Max(2, Math.Min(MaxSpeakers, n / 2));
        var bestSilhouette = float.NegativeInfinity;
        var silhouetteK = bestK;
        var silhouetteAtBest = -1f;
        for (var k = cLow; k <= silhouetteUpper; k++)
        {
            var sil = SilhouetteScoreOverK(
                CutDendrogramAtK(dendrogram, n, k).SpeakerAssignments,
                distances,
                n,
                k);
            if (k == bestK)
            {
                silhouetteAtBest = sil;
            }

            if (sil > bestSilhouette)
            {
                bestSilhouette = sil;
                silhouetteK = k;
            }
        }

        if (silhouetteK != bestK && bestSilhouette - silhouetteAtBest > 0.005f)
        {
            bestK = silhouetteK;
        }

        SpeakerDiarizer.Diagnostic?.Invoke(
            $"clustering: spectral sigma={linkageScale:F4} eigengap+silhouette K={bestK}");
        // The final labeling is a fresh cut at the chosen K. No centroid refinement is applied on
        // this path.
        return CutDendrogramAtK(dendrogram, n, bestK);
    }

    /// <summary>One merge of the agglomerative dendrogram.</summary>
    private readonly record struct DendrogramMerge(
        int ClusterA,
        int ClusterB,
        float Distance,
        int NewSize);

    /// <summary>
    /// Merges the two closest live clusters until a single root remains.
    /// Cluster IDs 0..n-1 are singletons; IDs ≥ n are created by merges
    /// (SciPy linkage convention).
    /// </summary>
    private static List<DendrogramMerge> BuildDendrogram(float[] distances, int n)
    {
        // members is sized 2n because merges create IDs n, n+1, … up to 2n−2. live holds the IDs
        // of clusters not yet merged, in ascending order.
        var members = new List<int>[2 * n];
        for (var i = 0; i < n; i++)
        {
            members[i] = new List<int> { i };
        }

        var live = new SortedSet<int>(Enumerable.Range(0, n));

        // Symmetric pairwise distances keyed by the lower-index/higher-index pair.
        var pairDist = new Dictionary<(int, int), float>();
        for (var i = 0; i < n; i++)
        {
            for (var j = i + 1; j < n; j++)
            {
                pairDist[(i, j)] = distances[i * n + j];
            }
        }

        var dendrogram = new List<DendrogramMerge>(n - 1);
        var nextId = n;

        // Each step scans every live pair, so building costs on the order of n³ lookups. Ties go
        // to the first pair in ascending ID order because the comparison is strict. If no pair has
        // a distance below infinity, building stops early with fewer than n−1 merges, which
        // CutDendrogramAtK reports.
        for (var step = 0; step < n - 1; step++)
        {
            var bestA = -1;
            var bestB = -1;
            var bestDist = float.PositiveInfinity;

            var liveList = live.ToArray();
            for (var i = 0; i < liveList.Length; i++)
            {
                for (var j = i + 1; j < liveList.Length; j++)
                {
                    var a = liveList[i];
                    var b = liveList[j];
                    var key = a < b ? (a, b) : (b, a);
                    if (pairDist.TryGetValue(key, out var d) && d < bestDist)
                    {
                        bestDist = d;
                        bestA = key.Item1;
                        bestB = key.Item2;
                    }
                }
            }

            if (bestA < 0)
            {
                break;
            }

            // Merge i always creates ID n+i, which CutDendrogramAtK relies on to find the node a
            // later merge names.
            var newSize = members[bestA].Count + members[bestB].Count;
            dendrogram.Add(new DendrogramMerge(bestA, bestB, bestDist, newSize));

            var newId = nextId++;
            var combined = new List<int>(newSize);
            combined.AddRange(members[bestA]);
            combined.AddRange(members[bestB]);
            members[newId] = combined;

            live.Remove(bestA);
            live.Remove(bestB);

            // Update distances from the merged cluster to every other live
            // cluster using MAX (complete) linkage.
            foreach (var other in live)
            {
                // Complete linkage: the merged cluster's distance to another cluster is the larger
                // of its two parts' distances, e.g. 0.2 and 0.7 give 0.7. The entries for the two
                // retired IDs against each live cluster are then dropped.
                var keyA = bestA < other ? (bestA, other) : (other, bestA);
                var keyB = bestB < other ? (bestB, other) : (other, bestB);
                float dA = pairDist.TryGetValue(keyA, out var a) ? a : float.PositiveInfinity;
                float dB = pairDist.TryGetValue(keyB, out var b) ? b : float.PositiveInfinity;
                var newDist = MathF.Max(dA, dB);
                var keyNew = newId < other ? (newId, other) : (other, newId);
                pairDist[keyNew] = newDist;

                pairDist.Remove(keyA);
                pairDist.Remove(keyB);
            }

            // The new ID is added after the update loop, so that loop never pairs the merged
            // cluster with itself.
            live.Add(newId);
        }

        return dendrogram;
    }

    /// <summary>
    /// Cut the dendrogram so exactly K clusters remain (SciPy fcluster
    /// 'maxclust' convention): apply the first n−K merges.
    /// </summary>
    private static ClusterResult CutDendrogramAtK(List<DendrogramMerge> dendrogram, int n, int k)
    {
        // Applying the first n−K merges leaves exactly K groups, e.g. n=6 and K=2 apply merges 0
        // to 3. With K ≥ n none are applied, and every embedding is its own cluster.
        var cutIdx = Math.Max(0, n - k);

        var parent = Enumerable.Range(0, n).ToArray();

        // Union-find over the leaves with path halving; every root is a leaf index.
        int Find(int x)
        {
            while (parent[x] != x)
            {
                parent[x] = parent[parent[x]];
                x = parent[x];
            }

            return x;
        }

        // nodeRoot maps each dendrogram node ID to a leaf in its group. Leaves map to themselves,
        // and merge i registers node n+i, which later merges can name as a child because merges
        // only refer to earlier nodes.
        var nodeRoot = new Dictionary<int, int>();
        for (var i = 0; i < n; i++)
        {
            nodeRoot[i] = i;
        }

        var mergesToApply = Math.Min(cutIdx, dendrogram.Count);
        if (cutIdx > 0 && mergesToApply < cutIdx)
        {
            SpeakerDiarizer.Diagnostic?.Invoke(
                $"clustering: dendrogram TRUNCATED - wanted {cutIdx} merges, have {dendrogram.Count} (n={n})");
        }

        for (var i = 0; i < mergesToApply; i++)
        {
            var merge = dendrogram[i];
            var aRoot = nodeRoot[merge.ClusterA];
            var bRoot = nodeRoot[merge.ClusterB];
            var rootA = Find(aRoot);
            var rootB = Find(bRoot);
            if (rootA != rootB)
            {
                parent[rootB] = rootA;
            }

            nodeRoot[n + i] = Find(aRoot);
        }

        var assignments = new int[n];
        var rootToCluster = new Dictionary<int, int>();
        var clusterId = 0;
        for (var i = 0; i < n; i++)
        {
            // Labels are numbered in order of first appearance over the embeddings, so embedding 0
            // always gets label 0. The count returned is the number of distinct roots.
            var root = Find(i);
            if (!rootToCluster.TryGetValue(root, out var id))
            {
                id = clusterId++;
                rootToCluster[root] = id;
            }

            assignments[i] = id;
        }

        return new ClusterResult(assignments, clusterId);
    }

    /// <summary>
    /// Fallback count selection: the largest gap between consecutive merge
    /// heights picks K, then a silhouette check around that K.
    /// </summary>
    private ClusterResult ClusterByDendrogramGap(
        List<DendrogramMerge> dendrogram,
        int n,
        float[] distances)
    {
        // Example with n=10: nine merges and maxK 5, so i runs from 8 down to 4 and k takes 1
        // (skipped) through 5. k=3 comes from i=6 and compares merge 7's height with merge 6's.
        var maxK = Math.Min(MaxSpeakers, n / 2);

        // Largest height gap among the last maxK merges.
        var bestK = 2;
        // bestGap starts at 0, so when no positive height gap is found K stays 2.
        var bestGap = 0f;
        // Merge i leaves n − i − 1 clusters, and k counts them: a large gap between merge i and
        // the merge after it means stopping after merge i. The final merge has no successor, so
        // its gap is 0.
        for (var i = dendrogram.Count - 1; i >= Math.Max(0, dendrogram.Count - maxK); i--)
        {
            var k = n - i - 1;
            if (k < 2)
            {
                continue;
            }

            var gap = i < dendrogram.Count - 1
                ? dendrogram[i + 1].Distance - dendrogram[i].Distance
                : 0f;
            if (gap > bestGap)
            {
                bestGap = gap;
                bestK = k;
            }
        }

        // Among K in [bestK - 1, bestK + 2], keep the silhouette-maximising assignment.
        var lowerK = Math.Max(2, bestK - 1);
        // The window is [bestK−1, bestK+2], bounded below by 2 and above by min(MaxSpeakers, n/2),
        // but never empty. With bestK 2 and n=6 it is 2 to 3.
        var upperK = Math.Max(lowerK, Math.Min(bestK + 2, Math.Min(MaxSpeakers, n / 2)));
        var bestEvalSilhouette = float.NegativeInfinity;
        var evalK = bestK;
        var silhouetteAtBest = -1f;
        for (var k = lowerK; k <= upperK; k++)
        {
            var sil = SilhouetteScoreOverK(
                CutDendrogramAtK(dendrogram, n, k).SpeakerAssignments,
                distances,
                n,
                k);
            if (k == bestK)
            {
                silhouetteAtBest = sil;
            }

            if (sil > bestEvalSilhouette)
            {
                bestEvalSilhouette = sil;
                evalK = k;
            }
        }

        // Same 0.005 arbitration margin as the primary (eigengap) path.
        if (evalK != bestK && bestEvalSilhouette - silhouetteAtBest > 0.005f)
        {
            bestK = evalK;
        }

        return CutDendrogramAtK(dendrogram, n, bestK);
    }

    /// <summary>
    /// Mean silhouette score of the assignments over K clusters; singleton
    /// clusters count as zero.
    /// </summary>
    private static float SilhouetteScoreOverK(
        int[] assignments,
        float[] distances,
        int n,
        int k)
    {
        // Fewer than two clusters score 0, and points labelled outside [0, k) are ignored. A point
        // alone in its cluster adds 0 but still counts toward the mean, which pulls down cuts that
        // produce many singletons.
        if (k < 2)
        {
            return 0f;
        }

        var members = new List<int>[k];
        for (var c = 0; c < k; c++)
        {
            members[c] = new List<int>();
        }

        for (var i = 0; i < n; i++)
        {
            var c = assignments[i];
            if (c >= 0 && c < k)
            {
                members[c].Add(i);
            }
        }

        var totalSilhouette = 0f;
        var silhouetteValidCount = 0;

        for (var i = 0; i < n; i++)
        {
            var cluster = assignments[i];
            if (cluster < 0 || cluster >= k)
            {
                continue;
            }

            var own = members[cluster];
            if (own.Count <= 1)
            {
                silhouetteValidCount++;
                continue;
            }

            var intra = 0f;
            foreach (var j in own)
            {
                if (j != i)
                {
                    intra += distances[i * n + j];
                }
            }

            // a is the mean distance to the point's other members and b the smallest mean distance
            // to another non-empty cluster. The point scores (b−a)/max(a,b), e.g. a=0.2 and b=0.5
            // give 0.6. When both are effectively zero it adds 0 but is still counted.
            var ai = intra / (own.Count - 1);
            var bi = float.PositiveInfinity;
            for (var c = 0; c < k; c++)
            {
                if (c == cluster || members[c].Count == 0)
                {
                    continue;
                }

                var other = members[c];
                var dist = 0f;
                foreach (var j in other)
                {
                    dist += distances[i * n + j];
                }

                dist /= other.Count;
                if (dist < bi)
                {
                    bi = dist;
                }
            }

            var maxV = MathF.Max(ai, bi);
            if (maxV > 1e-10f)
            {
                totalSilhouette += (bi - ai) / maxV;
            }

            silhouetteValidCount++;
        }

        return silhouetteValidCount > 0
            ? totalSilhouette / silhouetteValidCount
            : 0f;
    }

    /// <summary>
    /// Greedy single pass in input order. Each unit vector joins the nearest running centroid when
    /// its cosine distance is under the derived threshold; otherwise it starts a new speaker.
    /// Labels are therefore created densely as 0, 1, 2…, and the result depends on embedding order.
    /// </summary>
    private ClusterResult ClusterCosineThreshold(IReadOnlyList<SpeakerEmbedding> embeddings)
    {
        var n = embeddings.Count;
        var centroids = new List<float[]>();
        var counts = new List<int>();
        var assignments = new int[n];

        // L2-normalized vectors.
        var (normalized, _) = PrepareClusteringVectors(embeddings);
        var dim = normalized[0].Length;

        // Threshold maps linearly onto the assignment distance: 0.40 gives 0.30, 0.55 gives 0.57
        // and 0.90 gives 1.20. At 1.20, any vector whose cosine to its nearest centroid is above
        // −0.2 joins that speaker.
        float threshold = 0.30f + (Threshold - 0.40f) / 0.50f * 0.90f;

        // First vector seeds speaker 0.
        assignments[0] = 0;
        centroids.Add((float[])normalized[0].Clone());
        counts.Add(1);

        for (var i = 1; i < n; i++)
        {
            var vec = normalized[i];
            // The smallest cosine distance found so far is kept in bestCos. Ties keep the earlier
            // centroid because the comparison is strict.
            var bestCos = float.PositiveInfinity;
            var bestIdx = -1;

            for (var s = 0; s < centroids.Count; s++)
            {
                var cos = DotProduct(vec, centroids[s]);
                var dist = 1f - cos;
                if (dist < bestCos)
                {
                    bestCos = dist;
                    bestIdx = s;
                }
            }

            if (bestCos < threshold)
            {
                assignments[i] = bestIdx;
                counts[bestIdx]++;

                // Running update: the unit centroid is weighted (count−1)/count and the new vector
                // 1/count, then the result is rescaled to unit length. When a third vector joins,
                // the old centroid gets 2/3 and the new one 1/3.
                var newCount = counts[bestIdx];
                for (var j = 0; j < dim; j++)
                {
                    centroids[bestIdx][j] =
                        centroids[bestIdx][j] * (newCount - 1f) / newCount +
                        vec[j] / newCount;
                }

                // Re-normalize centroid.
                float norm = 0f;
                for (var j = 0; j < dim; j++)
                {
                    norm += centroids[bestIdx][j] * centroids[bestIdx][j];
                }

                norm = MathF.Sqrt(norm);
                if (norm > 1e-10f)
                {
                    for (var j = 0; j < dim; j++)
                    {
                        centroids[bestIdx][j] /= norm;
                    }
                }
            }
            else
            {
                // The new speaker's label equals the previous centroid count, keeping labels
                // contiguous.
                assignments[i] = centroids.Count;
                centroids.Add((float[])vec.Clone());
                counts.Add(1);
            }
        }

        // Merge down to the known speaker count when one is set.
        var target = FixedSpeakerCount is >= 1
            ? Math.Min(FixedSpeakerCount.Value, centroids.Count)
            : 0;
        // A positive FixedSpeakerCount becomes a merge target, capped at the number of centroids
        // found. Zero, negative or unset means no target, and MergeCentroids then merges by
        // similarity and MaxSpeakers. The returned count is read after merging because
        // MergeCentroids shrinks the list.
        MergeCentroids(assignments, centroids, counts, target, dim);

        return new ClusterResult(assignments, centroids.Count);
    }

    private void MergeCentroids(
        int[] assignments,
        List<float[]> centroids,
        List<int> counts,
        int target,
        int dim)
    {
        // The merge threshold is Threshold clamped to [0.30, 0.95] and is compared against cosine
        // similarity, not distance.
        float threshold = Math.Clamp(Threshold, 0.30f, 0.95f);

        while (centroids.Count > 1)
        {
            // Each round finds the most similar centroid pair. With a target, merging continues
            // until exactly target centroids remain, whatever the similarity. Without one, pairs
            // merge while more than MaxSpeakers remain and then while the best similarity is at
            // least the threshold. A single remaining centroid always stops the loop.
            var shouldMerge = target > 0
                ? centroids.Count > target
                : centroids.Count > MaxSpeakers;

            var bestI = -1;
            var bestJ = -1;
            var bestSim = float.NegativeInfinity;

            for (var i = 0; i < centroids.Count; i++)
            {
                for (var j = i + 1; j < centroids.Count; j++)
                {
                    float sim = DotProduct(centroids[i], centroids[j]);
                    if (sim > bestSim)
                    {
                        bestSim = sim;
                        bestI = i;
                        bestJ = j;
                    }
                }
            }

            if (bestI < 0 || (!shouldMerge && (target > 0 || bestSim < threshold)))
            {
                break;
            }

            var nA = (float)counts[bestI];
            var nB = (float)counts[bestJ];
            for (var k = 0; k < dim; k++)
            {
                // The merged centroid is the count-weighted mean of the two, rescaled to unit
                // length; 3 and 1 members give weights 0.75 and 0.25.
                centroids[bestI][k] = (centroids[bestI][k] * nA + centroids[bestJ][k] * nB) / (nA + nB);
            }

            float norm = 0f;
            for (var k = 0; k < dim; k++)
            {
                norm += centroids[bestI][k] * centroids[bestI][k];
            }

            norm = MathF.Sqrt(norm);
            if (norm > 1e-10f)
            {
                for (var k = 0; k < dim; k++)
                {
                    centroids[bestI][k] /= norm;
                }
            }

            // bestI < bestJ always holds, so removing bestJ leaves bestI's index intact. Labels
            // equal to bestJ move to bestI and labels above bestJ shift down by one, keeping them
            // contiguous.
            counts[bestI] += counts[bestJ];
            centroids.RemoveAt(bestJ);
            counts.RemoveAt(bestJ);

            for (var i = 0; i < assignments.Length; i++)
            {
                if (assignments[i] == bestJ)
                {
                    assignments[i] = bestI;
                }
                else if (assignments[i] > bestJ)
                {
                    assignments[i]--;
                }
            }
        }
    }

    private ClusterResult ClusterTwoPassRefinement(IReadOnlyList<SpeakerEmbedding> embeddings)
    {
        // First pass: spectral clustering.
        var spectral = ClusterSpectral(embeddings);
        // Runs up to 5 rounds of k-means-style reassignment seeded with the spectral labels.
        // Nothing is refined when spectral finds one speaker or at least as many speakers as
        // embeddings.
        var n = embeddings.Count;
        var k = spectral.SpeakerCount;
        if (k <= 1 || n <= k)
        {
            return spectral;
        }

        // Normalized vectors are recomputed here because the spectral pass does not return them.
        var (normalized, _) = PrepareClusteringVectors(embeddings);
        var dim = normalized[0].Length;

        var refined = (int[])spectral.SpeakerAssignments.Clone();
        for (var iter = 0; iter < 5; iter++)
        {
            var centroids = new float[k][];
            var counts = new int[k];
            for (var i = 0; i < k; i++)
            {
                centroids[i] = new float[dim];
            }

            // Each label is used directly as an index into counts and centroids, so labels must
            // lie in [0, k).
            for (var i = 0; i < n; i++)
            {
                var c = refined[i];
                counts[c]++;
                for (var j = 0; j < dim; j++)
                {
                    centroids[c][j] += normalized[i][j];
                }
            }

            for (var c = 0; c < k; c++)
            {
                if (counts[c] == 0)
                {
                    continue;
                }

                for (var j = 0; j < dim; j++)
                {
                    centroids[c][j] /= counts[c];
                }

                float norm = 0f;
                for (var j = 0; j < dim; j++)
                {
                    norm += centroids[c][j] * centroids[c][j];
                }

                norm = MathF.Sqrt(norm);
                if (norm > 1e-10f)
                {
                    for (var j = 0; j < dim; j++)
                    {
                        centroids[c][j] /= norm;
                    }
                }
            }

            // Each point moves to the centroid with the smallest cosine distance, with ties kept
            // at the lower index. An empty cluster's centroid stays all zero, giving distance 1 to
            // every point. A round with no moves ends the loop.
            var changed = false;
            for (var i = 0; i < n; i++)
            {
                var best = refined[i];
                var bestDist = float.PositiveInfinity;
                for (var c = 0; c < k; c++)
                {
                    var cos = DotProduct(normalized[i], centroids[c]);
                    var dist = 1f - cos;
                    if (dist < bestDist)
                    {
                        bestDist = dist;
                        best = c;
                    }
                }

                if (best != refined[i])
                {
                    refined[i] = best;
                    changed = true;
                }
            }

            if (!changed)
            {
                break;
            }
        }

        // If refinement emptied some clusters, labels are remapped in ascending order to 0..m−1:
        // {0, 2, 3} with k=4 becomes {0, 1, 2} and k=3.
        var unique = refined.Distinct().OrderBy(x => x).ToArray();
        var uniqueIndex = unique.Length;
        if (uniqueIndex < k)
        {
            var normalize = new Dictionary<int, int>();
            for (var i = 0; i < unique.Length; i++)
            {
                normalize[unique[i]] = i;
            }

            for (var i = 0; i < refined.Length; i++)
            {
                refined[i] = normalize[refined[i]];
            }

            k = uniqueIndex;
        }

        return new ClusterResult(refined, k);
    }

    private ClusterResult ClusterVbx(IReadOnlyList<SpeakerEmbedding> embeddings)
    {
        var n = embeddings.Count;

        // Use the spectral result to seed the VBx speaker count.
        var spectral = ClusterSpectral(embeddings);
        // A fixed count clamped to [1, n] overrides the spectral count as the VBx seed, but
        // spectral still runs because its result is the fallback. Two embeddings or an expected
        // count of 1 return the spectral result without running VBx.
        var expectedK = FixedSpeakerCount.HasValue
            ? Math.Clamp(FixedSpeakerCount.Value, 1, n)
            : spectral.SpeakerCount;
        if (expectedK <= 1 || n <= 2)
        {
            return spectral;
        }

        // Forward overlapped-speech pairs to VBx as cannot-link constraints.
        var pairs = CannotLink;
        // Null and empty pair lists are both passed on unchanged; only a non-empty list is logged.
        if (pairs is not null && pairs.Count > 0)
        {
            SpeakerDiarizer.Diagnostic?.Invoke(
                $"VBx: applying {pairs.Count} cannot-link pairs from overlapped speech");
        }

        var vbx = new VBxClusterer();
        var result = vbx.Cluster(embeddings, expectedK, pairs, null, 4);

        // If VBx collapses to one speaker while spectral finds more, keep spectral.
        if (result.SpeakerCount < 2 && spectral.SpeakerCount >= 2)
        {
            // Only a VBx result below 2 speakers while spectral found at least 2 triggers the
            // fallback. Any other VBx count, including one that differs from expectedK, is
            // returned as is.
            SpeakerDiarizer.Diagnostic?.Invoke(
                $"VBx collapsed to {result.SpeakerCount} speaker(s) but spectral found {spectral.SpeakerCount} — using the spectral result");
            return spectral;
        }

        return result;
    }

    internal static double[][] ExtractAndNormalize(double[][] allFeatures, int n, int k)
    {
        // Copies the first k columns of the first n rows and scales each row to unit length,
        // leaving rows with norm at or below 1e-10 unchanged; [3, 4, 12] with k=2 becomes [0.6,
        // 0.8]. Every row needs at least k entries.
        var normalized = new double[n][];
        for (var i = 0; i < n; i++)
        {
            normalized[i] = new double[k];
            Array.Copy(allFeatures[i], normalized[i], k);
        }

        for (var i = 0; i < n; i++)
        {
            double norm = 0;
            for (var j = 0; j < k; j++)
            {
                norm += normalized[i][j] * normalized[i][j];
            }

            norm = Math.Sqrt(norm);
            if (norm > 1e-10)
            {
                for (var j = 0; j < k; j++)
                {
                    normalized[i][j] /= norm;
                }
            }
        }

        return normalized;
    }

    private static float SilhouetteScore(int[] assignments, float[] distances, int n)
    {
        // Differs from SilhouetteScoreOverK in four ways. It reads cluster IDs from the labels
        // themselves and returns −1 for fewer than two clusters. A singleton gets a = 0, so it
        // scores 1 when b > 0. Points whose a and b are both 0 are left out of the mean rather
        // than counted.
        var uniqueIds = assignments.Distinct().OrderBy(x => x).ToArray();
        if (uniqueIds.Length < 2)
        {
            return -1f;
        }

        var members = new Dictionary<int, List<int>>();
        for (var i = 0; i < n; i++)
        {
            if (!members.TryGetValue(assignments[i], out var list))
            {
                list = new List<int>();
                members[assignments[i]] = list;
            }

            list.Add(i);
        }

        float sum = 0f;
        var used = 0;
        for (var i = 0; i < n; i++)
        {
            var c = assignments[i];
            var inCluster = members[c];

            float a = 0f;
            if (inCluster.Count > 1)
            {
                foreach (var j in inCluster)
                {
                    if (j != i)
                    {
                        a += distances[i * n + j];
                    }
                }

                a /= (inCluster.Count - 1);
            }

            var b = float.PositiveInfinity;
            foreach (var other in uniqueIds)
            {
                if (other == c)
                {
                    continue;
                }

                var outCluster = members[other];
                float dist = 0f;
                foreach (var j in outCluster)
                {
                    dist += distances[i * n + j];
                }

                dist /= outCluster.Count;
                b = Math.Min(b, dist);
            }

            var den = Math.Max(a, b);
            if (den > 0f)
            {
                sum += (b - a) / den;
                used++;
            }
        }

        if (used <= 0)
        {
            return -1f;
        }

        return sum / used;
    }

    internal static int[] KMeans(double[][] data, int k, int maxIterations = 100, int restarts = 10)
    {
        // k-means with k-means++ seeding and several random restarts, keeping the labeling with
        // the lowest total squared distance. When there are no more points than clusters, each
        // point gets its own label 0..n−1.
        var n = data.Length;
        var dim = data[0].Length;

        if (n <= k)
        {
            return Enumerable.Range(0, n).ToArray();
        }

        var bestAssignments = new int[n];
        var bestInertia = double.PositiveInfinity;

        for (var restart = 0; restart < restarts; restart++)
        {
            var centers = new List<double[]>();

            var firstIdx = Rng.Next(n);
            centers.Add((double[])data[firstIdx].Clone());

            var distances = new double[n];
            // Each new center is drawn with probability proportional to the squared distance to
            // its nearest chosen center, recomputed over all centers each round.
            for (var cc = 1; cc < k; cc++)
            {
                Array.Fill(distances, double.PositiveInfinity);
                for (var i = 0; i < n; i++)
                {
                    foreach (var c in centers)
                    {
                        var d = EuclideanDistSq(data[i], c);
                        distances[i] = Math.Min(distances[i], d);
                    }
                }

                double total = 0;
                for (var i = 0; i < n; i++)
                {
                    total += distances[i];
                }

                // When every point coincides with a chosen center, no further center can be drawn,
                // and the restart ends with fewer than k centers and is skipped. If every restart
                // is skipped, the all-zero label array is returned.
                if (total <= 0)
                {
                    break;
                }

                // Roulette selection: with distances [1, 3, 0, 4] (total 8) and r = 5, subtracting
                // gives 4, 1, 1, −3, so index 3 is chosen. chosen starts at n−1 in case rounding
                // leaves r slightly positive after the last point.
                var r = Rng.NextDouble() * total;
                var chosen = n - 1;
                for (var i = 0; i < n; i++)
                {
                    r -= distances[i];
                    if (r <= 0)
                    {
                        chosen = i;
                        break;
                    }
                }

                centers.Add((double[])data[chosen].Clone());
            }

            if (centers.Count != k)
            {
                continue;
            }

            var assignments = new int[n];
            // Lloyd iterations assign each point to the nearest center (ties to the lower index)
            // and stop when no label changes. Otherwise each center is recomputed as its members'
            // mean, and an empty cluster keeps its previous center.
            for (var iter = 0; iter < maxIterations; iter++)
            {
                var changed = false;
                for (var i = 0; i < n; i++)
                {
                    var best = 0;
                    var bestDist = double.PositiveInfinity;
                    for (var c = 0; c < k; c++)
                    {
                        var d = EuclideanDistSq(data[i], centers[c]);
                        if (d < bestDist)
                        {
                            bestDist = d;
                            best = c;
                        }
                    }

                    if (assignments[i] != best)
                    {
                        assignments[i] = best;
                        changed = true;
                    }
                }

                if (!changed)
                {
                    break;
                }

                for (var c = 0; c < k; c++)
                {
                    var newCentroid = new double[dim];
                    var count = 0;
                    for (var i = 0; i < n; i++)
                    {
                        if (assignments[i] != c)
                        {
                            continue;
                        }

                        for (var j = 0; j < dim; j++)
                        {
                            newCentroid[j] += data[i][j];
                        }

                        count++;
                    }

                    if (count > 0)
                    {
                        for (var j = 0; j < dim; j++)
                        {
                            newCentroid[j] /= count;
                        }

                        centers[c] = newCentroid;
                    }
                }
            }

            // Inertia is the sum of squared distances to the final centers. The strict comparison
            // keeps the earliest restart on ties.
            double inertia = 0;
            for (var i = 0; i < n; i++)
            {
                inertia += EuclideanDistSq(data[i], centers[assignments[i]]);
            }

            if (inertia < bestInertia)
            {
                bestInertia = inertia;
                Array.Copy(assignments, bestAssignments, n);
            }
        }

        return bestAssignments;
    }

    private static double EuclideanDistSq(double[] a, double[] b)
    {
        double sum = 0;
        // Iterates over a's length, so b must be at least as long.
        for (var i = 0; i < a.Length; i++)
        {
            var d = a[i] - b[i];
            sum += d * d;
        }

        return sum;
    }

    private static float DotProduct(float[] a, float[] b)
    {
        float sum = 0f;
        // Sums over the shorter length, so vectors of different dimension are compared on their
        // common prefix. The result is a cosine only when both inputs have unit length.
        var len = Math.Min(a.Length, b.Length);
        for (var i = 0; i < len; i++)
        {
            sum += a[i] * b[i];
        }

        return sum;
    }
}
