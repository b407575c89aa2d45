using System.Text.RegularExpressions;
using VelviRo.Core.Diarization;
using VelviRo.Core.Utilities;

namespace VelviRo.Core.Models;

/// <summary>
/// The remembered voices, kept as a JSON list in the data folder. Every change is saved at once.
/// </summary>
public sealed class PersistentSpeakerStore
{
    private static readonly Regex DefaultName = new(@"^Speaker \d+$", RegexOptions.CultureInvariant);

    public static PersistentSpeakerStore Shared { get; } = new(Path.Combine(AppPaths.DataRoot, "speakers.json"));

    private readonly object _gate = new();
    private readonly string _path;
    private readonly bool _savesUnsafe;
    private readonly List<PersistentSpeaker> _speakers;

    public PersistentSpeakerStore(string path)
    {
        _path = path;
        var loaded = JsonPersistence.LoadListGuarded<PersistentSpeaker>(path);
        _speakers = loaded.Value;
        _savesUnsafe = loaded.SavesUnsafe;
    }

    /// <summary>True when the name is a person's name: not blank and not the default "Speaker N".</summary>
    public static bool HasRealName(string? name) =>
        !string.IsNullOrWhiteSpace(name) && !DefaultName.IsMatch(name.Trim());

    public IReadOnlyList<PersistentSpeaker> Speakers
    {
        get { lock (_gate) return _speakers.ToArray(); }
    }

    /// <summary>Gives the voice a user-chosen name; false when the voice is unknown or the name is not real.</summary>
    public bool Rename(Guid id, string name)
    {
        if (!HasRealName(name)) return false;
        lock (_gate)
        {
            var speaker = _speakers.FirstOrDefault(s => s.Id == id);
            if (speaker is null) return false;
            speaker.DisplayName = name.Trim();
            speaker.UserRenamed = true;
            Save();
            return true;
        }
    }

    /// <summary>
    /// Folds the source voices into the target: their sightings and voices are added to it and
    /// they are removed. False when the target or every source is missing.
    /// </summary>
    public bool Merge(Guid target, Guid[] sources)
    {
        lock (_gate)
        {
            var into = _speakers.FirstOrDefault(s => s.Id == target);
            var from = _speakers.Where(s => s.Id != target && sources.Contains(s.Id)).ToList();
            if (into is null || from.Count == 0) return false;
            foreach (var source in from)
            {
                Blend(into, source.Embedding, source.ConfidenceCount);
                into.IsLocalUser |= source.IsLocalUser;
                if (source.LastSeen > into.LastSeen) into.LastSeen = source.LastSeen;
                _speakers.Remove(source);
            }
            Save();
            return true;
        }
    }

    /// <summary>Teaches the voice one more sighting: the centroid joins its running mean.</summary>
    public void Aggregate(Guid id, float[] centroid)
    {
        lock (_gate)
        {
            var speaker = _speakers.FirstOrDefault(s => s.Id == id);
            if (speaker is null) return;
            Blend(speaker, centroid, 1);
            speaker.LastSeen = DateTimeOffset.UtcNow;
            Save();
        }
    }

    /// <summary>Adds a user-named voice and returns its id.</summary>
    public Guid CreateNamed(string name, float[] embedding)
    {
        var speaker = new PersistentSpeaker
        {
            DisplayName = name.Trim(),
            Embedding = SpeakerEmbedder.L2Normalize(embedding),
            UserRenamed = true,
        };
        lock (_gate)
        {
            _speakers.Add(speaker);
            Save();
        }
        return speaker.Id;
    }

    public void MarkLocalUser(Guid id)
    {
        lock (_gate)
        {
            var speaker = _speakers.FirstOrDefault(s => s.Id == id);
            if (speaker is null || speaker.IsLocalUser) return;
            speaker.IsLocalUser = true;
            Save();
        }
    }

    // The mean is weighted by sightings and kept at unit length, so a dot product stays a cosine.
    // A voice of another length cannot be averaged in; an empty voice takes the new one as it is.
    private static void Blend(PersistentSpeaker speaker, float[] voice, int sightings)
    {
        if (voice.Length == 0) return;
        if (speaker.Embedding.Length == 0)
            speaker.Embedding = SpeakerEmbedder.L2Normalize(voice);
        else if (speaker.Embedding.Length == voice.Length)
        {
            var unit = SpeakerEmbedder.L2Normalize(voice);
            var mean = new float[voice.Length];
            for (int i = 0; i < mean.Length; i++)
                mean[i] = speaker.Embedding[i] * speaker.ConfidenceCount + unit[i] * sightings;
            speaker.Embedding = SpeakerEmbedder.L2Normalize(mean);
        }
        speaker.ConfidenceCount += sightings;
    }

    private void Save()
    {
        if (!_savesUnsafe) JsonPersistence.Save(_path, _speakers);
    }
}
