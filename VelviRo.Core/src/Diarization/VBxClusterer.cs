namespace VelviRo.Core.Diarization;

/// <summary>
/// Variational Bayes clustering of speaker embeddings. Each speaker is a Gaussian with an
/// isotropic within-speaker variance around a latent voice whose prior is centred at the origin;
/// the pass alternates the speakers' posteriors with the embeddings' speaker responsibilities,
/// and speakers whose responsibility drains away drop out. Cannot-link pairs lower the chance
/// that their two embeddings share a speaker.
/// </summary>
public sealed class VBxClusterer
{
    /// <summary>Prior weight below which a speaker is dropped from the model.</summary>
    private const double MinSpeakerWeight = 1e-3;

    /// <summary>
    /// Clusters <paramref name="embeddings"/> into at most <paramref name="maxSpeakers"/>
    /// speakers, starting from <paramref name="initialLabels"/> or, when null, from k-means.
    /// </summary>
    public ClusterResult Cluster(
        IReadOnlyList<SpeakerEmbedding> embeddings,
        int maxSpeakers,
        IReadOnlyList<(int A, int B)>? cannotLink,
        int[]? initialLabels,
        int maxIterations)
    {
        var n = embeddings.Count;
        if (n == 0) return new ClusterResult(Array.Empty<int>(), 0);

        var x = embeddings.Select(e => SpeakerEmbedder.L2Normalize(e.Vector).Select(v => (double)v).ToArray()).ToArray();
        var dim = x[0].Length;
        var k = Math.Clamp(maxSpeakers, 1, n);
        var labels = initialLabels ?? SpeakerClusterer.KMeans(x, k);
        k = Math.Max(k, labels.Max() + 1);

        var gamma = new double[n][];
        for (var t = 0; t < n; t++)
        {
            gamma[t] = new double[k];
            gamma[t][labels[t]] = 1.0;
        }

        var weights = Enumerable.Repeat(1.0 / k, k).ToArray();
        // Unit vectors: a voice's per-dimension spread around the origin is about 1/dim.
        var priorVariance = 1.0 / dim;
        var noiseVariance = WithinSpeakerVariance(x, labels, k, dim);

        for (var iteration = 0; iteration < maxIterations; iteration++)
        {
            // Speaker posteriors: mean and per-dimension precision of each latent voice.
            var means = new double[k][];
            var precisions = new double[k];
            for (var s = 0; s < k; s++)
            {
                var count = 0.0;
                var sum = new double[dim];
                for (var t = 0; t < n; t++)
                {
                    count += gamma[t][s];
                    for (var d = 0; d < dim; d++) sum[d] += gamma[t][s] * x[t][d];
                }

                precisions[s] = 1.0 / priorVariance + count / noiseVariance;
                means[s] = sum.Select(v => v / noiseVariance / precisions[s]).ToArray();
            }

            // Responsibilities from the expected log-likelihood under each speaker.
            var updated = new double[n][];
            for (var t = 0; t < n; t++)
            {
                var logs = new double[k];
                for (var s = 0; s < k; s++)
                {
                    var squared = 0.0;
                    for (var d = 0; d < dim; d++) squared += (x[t][d] - means[s][d]) * (x[t][d] - means[s][d]);
                    logs[s] = weights[s] <= MinSpeakerWeight
                        ? double.NegativeInfinity
                        : Math.Log(weights[s]) - (squared + dim / precisions[s]) / (2 * noiseVariance);
                }

                updated[t] = SoftMax(logs);
            }

            if (cannotLink is not null)
            {
                var before = updated.Select(g => (double[])g.Clone()).ToArray();
                foreach (var (a, b) in cannotLink.Where(p => p.A >= 0 && p.A < n && p.B >= 0 && p.B < n && p.A != p.B))
                {
                    for (var s = 0; s < k; s++)
                    {
                        updated[a][s] *= 1.0 - before[b][s];
                        updated[b][s] *= 1.0 - before[a][s];
                    }

                    Renormalize(updated[a], before[a]);
                    Renormalize(updated[b], before[b]);
                }
            }

            var converged = Enumerable.Range(0, n).All(t => ArgMax(updated[t]) == ArgMax(gamma[t]));
            gamma = updated;
            for (var s = 0; s < k; s++) weights[s] = gamma.Sum(g => g[s]) / n;
            if (converged && iteration > 0) break;
        }

        // Speakers are numbered from 0 in order of first appearance.
        var ids = new Dictionary<int, int>();
        var assignments = gamma.Select(g => ArgMax(g)).Select(s => ids.TryGetValue(s, out var id) ? id : ids[s] = ids.Count).ToArray();
        return new ClusterResult(assignments, ids.Count);
    }

    /// <summary>Mean squared distance per dimension of each embedding to its cluster's centre.</summary>
    private static double WithinSpeakerVariance(double[][] x, int[] labels, int k, int dim)
    {
        var centres = new double[k][];
        for (var s = 0; s < k; s++)
        {
            var members = x.Where((_, t) => labels[t] == s).ToArray();
            centres[s] = Enumerable.Range(0, dim).Select(d => members.Length == 0 ? 0 : members.Average(m => m[d])).ToArray();
        }

        var total = x.Select((v, t) => v.Select((value, d) => (value - centres[labels[t]][d]) * (value - centres[labels[t]][d])).Sum()).Sum();
        return Math.Max(total / (x.Length * dim), 1e-4 / dim);
    }

    private static double[] SoftMax(double[] logs)
    {
        var max = logs.Max();
        var exp = logs.Select(l => double.IsNegativeInfinity(l) ? 0 : Math.Exp(l - max)).ToArray();
        var sum = exp.Sum();
        return exp.Select(e => e / sum).ToArray();
    }

    /// <summary>Scales to sum 1; a row the penalty zeroed keeps its previous responsibilities.</summary>
    private static void Renormalize(double[] row, double[] fallback)
    {
        var sum = row.Sum();
        for (var s = 0; s < row.Length; s++) row[s] = sum > 1e-12 ? row[s] / sum : fallback[s];
    }

    private static int ArgMax(double[] values) => Array.IndexOf(values, values.Max());
}
