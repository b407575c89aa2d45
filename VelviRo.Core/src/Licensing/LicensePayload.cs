using System.Text.Json.Serialization;

namespace VelviRo.Core.Licensing;

/// <summary>
/// The decoded license payload: who bought it, for which product, and between which instants.
/// </summary>
public sealed class LicensePayload
{
    /// <summary>
    /// Gets the payload schema version.
    /// </summary>
    /// <value>The payload schema version.</value>
    [JsonPropertyName("v")]
    public int V { get; init; }

    /// <summary>
    /// Gets the licence identifier.
    /// </summary>
    /// <value>The licence identifier.</value>
    [JsonPropertyName("lid")]
    public string Lid { get; init; } = string.Empty;

    /// <summary>
    /// Gets the billing email.
    /// </summary>
    /// <value>The billing email.</value>
    [JsonPropertyName("email")]
    public string? Email { get; init; }

    /// <summary>
    /// Gets the buyer's name.
    /// </summary>
    /// <value>The buyer's name.</value>
    [JsonPropertyName("name")]
    public string? Name { get; init; }

    /// <summary>
    /// Gets the product the licence unlocks; compared exactly.
    /// </summary>
    /// <value>The product identifier.</value>
    [JsonPropertyName("product")]
    public string Product { get; init; } = string.Empty;

    /// <summary>
    /// Gets the purchase time, in Unix seconds.
    /// </summary>
    /// <value>The issue time in Unix seconds.</value>
    [JsonPropertyName("issued")]
    public double Issued { get; init; }

    /// <summary>
    /// Gets the expiry, in Unix seconds; JSON null or an absent key means perpetual.
    /// </summary>
    /// <value>The expiry in Unix seconds, or <see langword="null"/> for a perpetual licence.</value>
    [JsonPropertyName("expires")]
    public double? Expires { get; init; }

    /// <summary>
    /// Gets the expiry as an instant.
    /// </summary>
    /// <value>The expiry instant, or <see langword="null"/> when the licence is perpetual.</value>
    public DateTimeOffset? ExpiresUtc => Expires is { } seconds
        ? DateTimeOffset.FromUnixTimeMilliseconds((long)(seconds * 1000d))
        : null;

    /// <summary>
    /// Gets the intended machine; null is a transferable licence.
    /// </summary>
    /// <value>The machine identifier, or <see langword="null"/> for a transferable licence.</value>
    [JsonPropertyName("machine")]
    public string? Machine { get; init; }
}
