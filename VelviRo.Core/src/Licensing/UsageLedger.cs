using System.Text.Json.Serialization;

namespace VelviRo.Core.Licensing;

/// <summary>
/// The free tier's local usage ledger: daily dictation time and the distinct keys spent per kind.
/// </summary>
public sealed class UsageLedger
{
    /// <summary>
    /// Gets the stamp marking when the ledger was first created.
    /// </summary>
    [JsonPropertyName("i")]
    public double InstallStamp { get; set; }

    /// <summary>
    /// Gets the highest day index the ledger has accounted for.
    /// </summary>
    [JsonPropertyName("d")]
    public int HighWaterDay { get; set; }

    /// <summary>
    /// Gets the seconds dictated today.
    /// </summary>
    [JsonPropertyName("s")]
    public double DictationSeconds { get; set; }

    /// <summary>
    /// Gets the audio keys already transcribed; persisted across sessions.
    /// </summary>
    [JsonPropertyName("a")]
    public List<string> AudioKeys { get; set; } = new();

    /// <summary>
    /// Gets the visual keys already transcribed; persisted across sessions.
    /// </summary>
    [JsonPropertyName("v")]
    public List<string> VideoKeys { get; set; } = new();

    /// <summary>
    /// Creates the ledger a first launch starts from.
    /// </summary>
    /// <param name="day">The saved high-water day.</param>
    /// <param name="now">The clock.</param>
    public static UsageLedger Fresh(int day, double now) => new()
    {
        InstallStamp = now,
        HighWaterDay = day,
        DictationSeconds = 0,
        AudioKeys = new(),
        VideoKeys = new(),
    };

    /// <summary>
    /// Clears the dictation time when a day past the remembered high-water day arrives.
    /// </summary>
    /// <param name="today">The current day index.</param>
    /// <returns><see langword="true"/> when the counter was cleared.</returns>
    public bool Rollover(int today)
    {
        // Only a later day clears the counter; a clock moved backwards never refunds today's
        // dictation.
        if (today <= HighWaterDay)
        {
            return false;
        }

        HighWaterDay = today;
        DictationSeconds = 0;
        return true;
    }

    /// <summary>
    /// Gets the dictation time remaining, never below zero.
    /// </summary>
    /// <param name="perDay">The per-day allowance.</param>
    public double DictationRemaining(double perDay) => Math.Max(0, perDay - DictationSeconds);

    /// <summary>
    /// Gets the distinct keys spent under the given kind.
    /// </summary>
    public List<string> SpentKeys(TranscriptionKind kind) =>
        kind == TranscriptionKind.Audio ? AudioKeys : VideoKeys;

    /// <summary>
    /// Reports whether a given kind has room left for <paramref name="key"/> in its own
    /// counter; repeats of a key already spent never cost again.
    /// </summary>
    /// <param name="key">The abbreviation key.</param>
    /// <param name="kind">The kind being consulted.</param>
    /// <param name="budget">The allowance of distinct keys.</param>
    public bool HasTranscriptionBudget(string key, TranscriptionKind kind, int budget)
    {
        var keys = SpentKeys(kind);
        // A key already spent passes even at full budget; a budget of 3 with 3 keys spent allows
        // only those 3 again.
        return keys.Contains(key) || keys.Count < budget;
    }

    /// <summary>
    /// Records <paramref name="key"/> against the given kind's own allowance, so that it does not
    /// cost again.
    /// </summary>
    public void Charge(string key, TranscriptionKind kind)
    {
        // An empty key is never recorded, so it can never use up the allowance.
        if (string.IsNullOrEmpty(key))
        {
            return;
        }

        var keys = SpentKeys(kind);
        // Keeps the list distinct so its count equals keys spent, which the budget check relies
        // on.
        if (!keys.Contains(key))
        {
            keys.Add(key);
        }
    }
}
