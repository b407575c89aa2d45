using MathNet.Numerics.LinearAlgebra;

namespace VelviRo.Core.Diarization;

/// <summary>
/// Checks on a clustering that has gone wrong, and the spectral k-means pass that
/// <see cref="SpeakerClusterer"/> re-clusters with when a cut collapsed into one dominant cluster.
/// </summary>
internal static class ClusterRecovery
{
    /// <summary>Share of the embeddings in the largest cluster above which a split has collapsed.</summary>
    private const double DominantShare = 0.9;

    /// <summary>Mean length of the centred embeddings below which they sit near the origin.</summary>
    private const float MinCenteredNorm = 0.05f;

    /// <summary>Whether the mean-centred embeddings still spread out from the origin.</summary>
    public static bool CenteringIsSafe(float[][] centered) =>
        centered.Length == 0
        || centered.Average(v => MathF.Sqrt(v.Sum(x => x * x))) >= MinCenteredNorm;

    /// <summary>
    /// Whether a split meant to give <paramref name="expectedK"/> speakers put nearly every
    /// embedding into one cluster.
    /// </summary>
    public static bool IsImbalanced(int[] assignments, int expectedK) =>
        expectedK >= 2 && assignments.Length > 0
        && assignments.GroupBy(a => a).Max(g => g.Count()) > DominantShare * assignments.Length;

    /// <summary>
    /// Spectral k-means: a Gaussian affinity (scale <paramref name="sigma"/>) over the cosine
    /// distances of the unit <paramref name="vectors"/>, the <paramref name="k"/> eigenvectors of
    /// the normalized graph Laplacian with the smallest eigenvalues, row-normalized, then k-means.
    /// </summary>
    public static int[] SpectralKMeansFallback(IReadOnlyList<float[]> vectors, int k, float sigma)
    {
        var n = vectors.Count;
        var affinity = Matrix<double>.Build.Dense(n, n, (i, j) =>
        {
            var distance = 1.0 - vectors[i].Zip(vectors[j], (a, b) => (double)a * b).Sum();
            return Math.Exp(-distance * distance / (2.0 * sigma * sigma));
        });
        var scale = affinity.RowSums().Map(d => 1.0 / Math.Sqrt(Math.Max(d, 1e-10)));
        var laplacian = Matrix<double>.Build.DenseIdentity(n)
            - Matrix<double>.Build.DenseOfDiagonalVector(scale) * affinity * Matrix<double>.Build.DenseOfDiagonalVector(scale);

        var evd = laplacian.Evd(Symmetricity.Symmetric);
        var smallest = Enumerable.Range(0, n).OrderBy(i => evd.EigenValues[i].Real).Take(k).ToArray();
        var features = Enumerable.Range(0, n)
            .Select(row => smallest.Select(column => evd.EigenVectors[row, column]).ToArray())
            .ToArray();
        return SpeakerClusterer.KMeans(SpeakerClusterer.ExtractAndNormalize(features, n, smallest.Length), k);
    }
}
