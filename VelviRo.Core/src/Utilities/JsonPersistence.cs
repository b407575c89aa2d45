using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelviRo.Core.Utilities;

/// <summary>
/// What loading a JSON file gave: the status, the value (empty unless loaded or partial), how many
/// entries were dropped, where a copy or the damaged file was put, and whether saving over the
/// path would lose data that could not be set aside.
/// </summary>
public sealed record LoadOutcome<T>(LoadStatus Status, T Value, int DroppedCount = 0,
    string? QuarantinePath = null, string? Reason = null, bool SavesUnsafe = false, string? RawJson = null);

/// <summary>
/// Loads and saves the app's JSON files. Loads never throw: a file that will not read is moved
/// aside so the next save does not overwrite the only copy, and a list or dictionary keeps the
/// entries that do read. Saves build the new file beside the old one and move it over.
/// </summary>
public static class JsonPersistence
{
    public static LoadOutcome<List<T>> LoadListGuarded<T>(string path, JsonSerializerOptions? options = null,
        bool quarantinePartial = true) =>
        LoadGuarded(path, [], quarantinePartial, (node, drop) =>
        {
            var list = new List<T>();
            foreach (var item in node.AsArray())
            {
                if (TryRead<T>(item, options, out var value)) list.Add(value!);
                else drop();
            }
            return list;
        });

    public static LoadOutcome<Dictionary<string, T>> LoadDictionaryGuarded<T>(string path, JsonSerializerOptions? options = null) =>
        LoadGuarded(path, new Dictionary<string, T>(), true, (node, drop) =>
        {
            var map = new Dictionary<string, T>();
            foreach (var (key, item) in node.AsObject())
            {
                if (TryRead<T>(item, options, out var value)) map[key] = value!;
                else drop();
            }
            return map;
        });

    public static LoadOutcome<T?> LoadObjectGuarded<T>(string path, JsonSerializerOptions? options = null) where T : class =>
        LoadGuarded<T?>(path, null, true, (node, _) => node.Deserialize<T>(options));

    private static bool TryRead<T>(JsonNode? node, JsonSerializerOptions? options, out T? value)
    {
        try { value = node is null ? default : node.Deserialize<T>(options); }
        catch (JsonException) { value = default; }
        catch (NotSupportedException) { value = default; }
        return value is not null;
    }

    private static LoadOutcome<T> LoadGuarded<T>(string path, T empty, bool quarantinePartial,
        Func<JsonNode, Action, T> read)
    {
        if (!File.Exists(path)) return new(LoadStatus.Missing, empty);
        string json;
        try { json = File.ReadAllText(path); }
        catch (Exception ex)
        {
            // A file that cannot even be read cannot be moved aside either; saving would replace it.
            return new(LoadStatus.Unreadable, empty, Reason: ex.Message, SavesUnsafe: true);
        }

        T value;
        int dropped = 0;
        try
        {
            var node = JsonNode.Parse(json) ?? throw new JsonException("the file holds null");
            value = read(node, () => dropped++);
            if (value is null) throw new JsonException("the file holds no value");
        }
        catch (Exception ex) when (ex is JsonException or InvalidOperationException or NotSupportedException)
        {
            string aside = AsidePath(path, "corrupt");
            try
            {
                File.Move(path, aside);
                return new(LoadStatus.Corrupt, empty, QuarantinePath: aside, Reason: ex.Message, RawJson: json);
            }
            catch (Exception moveFailed)
            {
                return new(LoadStatus.Corrupt, empty, Reason: $"{ex.Message}; not moved aside: {moveFailed.Message}",
                    SavesUnsafe: true, RawJson: json);
            }
        }

        if (dropped == 0) return new(LoadStatus.Loaded, value, RawJson: json);
        string? copy = null;
        if (quarantinePartial)
        {
            copy = AsidePath(path, "partial");
            try { File.Copy(path, copy); }
            catch { copy = null; }
        }
        return new(LoadStatus.Partial, value, dropped, copy, $"{dropped} unreadable entries", RawJson: json);
    }

    private static string AsidePath(string path, string kind) =>
        $"{path}.{kind}-{DateTime.UtcNow:yyyyMMdd-HHmmss-fff}";

    public static void Save<T>(string path, T value, JsonSerializerOptions? options = null) =>
        SaveText(path, JsonSerializer.Serialize(value, options));

    /// <summary>
    /// Writes the text beside the file, forces it to disk and moves it over the file, through
    /// <see cref="Licensing.ProtectedBlobFile.Write"/>.
    /// </summary>
    public static void SaveText(string path, string text) =>
        Licensing.ProtectedBlobFile.Write(path, Encoding.UTF8.GetBytes(text));

    /// <summary>Writes the bytes and flushes them through the OS cache before returning.</summary>
    public static void WriteDurably(string path, byte[] bytes)
    {
        using var stream = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None);
        stream.Write(bytes);
        stream.Flush(flushToDisk: true);
    }
}
