/*
 * Stores embedding vectors in a folder as two files: embeddings.json, a camelCase manifest with
 * schema version, count, dimension, embedder model and per-window times and parent index, and
 * embeddings.bin, the raw float32 values back to back. WriteSidecarAsync checks that the flat
 * array holds one dim-length vector per window before writing anything. ReadSidecarAsync accepts a
 * pair only when schema version, optional model name and binary length all agree. Failures during
 * the file work come back as false or null rather than as exceptions.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelviRo.Core.Audio;

/// <summary>Manifest carried alongside the raw float32 embeddings sidecar.</summary>
public sealed class EmbeddingsSidecarManifest
{
    public int SchemaVersion { get; init; }
    public int Count { get; init; }
    public int Dim { get; init; }
    public string EmbedderModel { get; init; } = string.Empty;
    public List<Window> Windows { get; init; } = new();

    public sealed class Window
    {
        public double StartTime { get; init; }
        public double EndTime { get; init; }
        public int ParentIndex { get; init; }
    }
}

/// <summary>
/// Writes and reads the embeddings sidecar: a JSON manifest plus raw float32 embeddings.
/// Integrity is the caller's responsibility — this component does not hash.
/// </summary>
public static class EmbeddingsAssetExporter
{
    public const int SchemaVersion = 1;

    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = false,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    public static async Task<bool> WriteSidecarAsync(
        float[] embeddings,
        IReadOnlyList<EmbeddingsSidecarManifest.Window> windows,
        int dim,
        string embedderModel,
        string folder)
    {
        var n = windows.Count;
        // Example: 3 windows at dim 384 need exactly 1152 floats; an empty window list or a zero
        // dim is refused before any file is touched.
        if (n <= 0 || dim <= 0 || embeddings.Length != n * dim) return false;

        var manifest = new EmbeddingsSidecarManifest
        {
            SchemaVersion = SchemaVersion,
            EmbedderModel = embedderModel,
            Count = n,
            Dim = dim,
            Windows = windows.ToList(),
        };

        try
        {
            Directory.CreateDirectory(folder);
            var jsonPath = Path.Combine(folder, "embeddings.json");
            var binPath = Path.Combine(folder, "embeddings.bin");

            // The manifest is written before the binary, so if the binary write throws, false is
            // returned but the new manifest stays on disk.
            await using (var fs = File.Create(jsonPath))
                await JsonSerializer.SerializeAsync(fs, manifest, JsonOpts);

            // Four bytes per float, copied in the machine's byte order with no header, so the
            // binary alone cannot say where one vector ends.
            var bytes = new byte[embeddings.Length * 4];
            Buffer.BlockCopy(embeddings, 0, bytes, 0, bytes.Length);
            await File.WriteAllBytesAsync(binPath, bytes);
            return true;
        }
        catch
        {
            return false;
        }
    }

    public static async Task<(EmbeddingsSidecarManifest Manifest, float[] Embeddings)?>
        ReadSidecarAsync(string folder, string? expectingEmbedderModel = null)
    {
        var jsonPath = Path.Combine(folder, "embeddings.json");
        var binPath = Path.Combine(folder, "embeddings.bin");
        if (!File.Exists(jsonPath) || !File.Exists(binPath)) return null;

        try
        {
            EmbeddingsSidecarManifest? manifest;
            await using (var fs = File.OpenRead(jsonPath))
                manifest = await JsonSerializer.DeserializeAsync<EmbeddingsSidecarManifest>(fs, JsonOpts);

            if (manifest is null || manifest.SchemaVersion != SchemaVersion) return null;
            // Ordinal, case-sensitive comparison; passing null skips the model check entirely.
            if (expectingEmbedderModel is not null &&
                !string.Equals(manifest.EmbedderModel, expectingEmbedderModel, StringComparison.Ordinal))
                return null;

            var expectedBytes = manifest.Count * manifest.Dim * 4;
            var raw = await File.ReadAllBytesAsync(binPath);
            // Catches a binary that is truncated or belongs to a different count or dim, e.g. 3 ×
            // 384 needs 4608 bytes.
            if (raw.Length != expectedBytes) return null;

            var embeddings = new float[manifest.Count * manifest.Dim];
            Buffer.BlockCopy(raw, 0, embeddings, 0, raw.Length);
            return (manifest, embeddings);
        }
        catch
        {
            return null;
        }
    }
}
