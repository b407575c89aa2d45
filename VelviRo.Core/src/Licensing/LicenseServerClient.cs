/*
 * Talks to a remote license service by posting JSON to paths under BaseUri: activating a key for a
 * machine, starting a checkout, claiming the license a finished purchase produced, and
 * deactivating. Every call goes through PostAsync, which returns the parsed Reply only on HTTP 200
 * with ok true and otherwise throws a LicenseServerException built by Failure, with user-facing
 * text from Describe. Each public method then checks the reply fields it needs and throws
 * MalformedResponse if any are missing. In the checkout flow, StartCheckoutAsync returns a
 * session, the caller uses IsDonePage to spot the return navigation, and ClaimAsync is repeated
 * while the reply is pending.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace VelviRo.Core.Licensing;

/// <summary>The client for the license service that activates Elrirex keys and starts checkouts.</summary>
public sealed class LicenseServerClient
{
    /// <summary>
    /// The trailing slash matters: new Uri(BaseUri, "activate") appends to the license path,
    /// whereas without it the last segment would be replaced.
    /// </summary>
    public static readonly Uri BaseUri = new("https://vendor.example/api/license/");
    public static readonly Uri BuyUri = new("https://vendor.example/buy/win");
    /// <summary>
    /// IsDonePage compares this as an ordinal, case-sensitive prefix of the path alone, so a query
    /// string is ignored and any longer path starting with it also matches.
    /// </summary>
    public const string CheckoutDonePath = "/buy/done";
    /// <summary>
    /// Every request body sends this as platform.
    /// </summary>
    public const string Platform = "win";

    /// <summary>
    /// A timeout on this client surfaces as TaskCanceledException, which PostAsync reports as a
    /// Network failure.
    /// </summary>
    public static LicenseServerClient Shared { get; } = new(
        new HttpClient { Timeout = TimeSpan.FromSeconds(30) });

    /// <summary>
    /// The caller of the constructor owns this client; this class never disposes it.
    /// </summary>
    private readonly HttpClient _http;

    /// <summary>Whether a navigation is the page a finished purchase returns to.</summary>
    public static bool IsDonePage(Uri url) =>
        string.Equals(url.Host, BaseUri.Host, StringComparison.OrdinalIgnoreCase)
        && url.AbsolutePath.StartsWith(CheckoutDonePath, StringComparison.Ordinal);

    public LicenseServerClient(HttpClient http) => _http = http;

    /// <exception cref="LicenseServerException"></exception>
    public async Task<LicenseActivation> ActivateAsync(
        string key,
        string machine,
        bool force,
        CancellationToken ct = default)
    {
        // Passing a plain bool to Body's bool? Force means activation always sends force, true or
        // false, whereas DeactivateAsync leaves it null so the field is omitted.
        var reply = await PostAsync("activate", new Body(key, machine, Platform, force), ct).ConfigureAwait(false);
        var token = reply.Token;
        // A 200 reply with ok true is still rejected if the token is empty or fails the shape
        // check.
        if (string.IsNullOrEmpty(token) || !LicenseVerifier.LooksLikeToken(token))
            throw Error(LicenseServerFailure.MalformedResponse);
        // A missing transfers_left counts as 0.
        return new LicenseActivation(token, reply.TransfersLeft ?? 0);
    }

    /// <exception cref="LicenseServerException"></exception>
    public async Task<CheckoutSession> StartCheckoutAsync(CancellationToken ct = default)
    {
        var reply = await PostAsync("checkout", new { platform = Platform }, ct).ConfigureAwait(false);
        // The checkout URL must be absolute and HTTPS, so an http or relative URL throws
        // MalformedResponse.
        if (string.IsNullOrEmpty(reply.CheckoutId)
            || string.IsNullOrEmpty(reply.Claim)
            || !Uri.TryCreate(reply.CheckoutUrl, UriKind.Absolute, out var url)
            || url.Scheme != Uri.UriSchemeHttps)
            throw Error(LicenseServerFailure.MalformedResponse);
        // The session stores the local UTC time at which it was started.
        return new CheckoutSession(reply.CheckoutId, url, reply.Claim, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// One claim attempt. A pending reply yields an outcome with neither activation nor key.
    /// </summary>
    /// <exception cref="LicenseServerException"></exception>
    public async Task<ClaimOutcome> ClaimAsync(
        CheckoutSession checkout,
        string machine,
        bool force = false,
        CancellationToken ct = default)
    {
        // Sends the checkout id and claim secret from StartCheckoutAsync; force is always present
        // in this body.
        var reply = await PostAsync("claim", new
        {
            id = checkout.Id,
            claim = checkout.Claim,
            machine,
            platform = Platform,
            force,
        }, ct).ConfigureAwait(false);
        // This check comes before the token checks, so a pending reply needs no token or key;
        // pending false or missing falls through to them.
        if (reply.Pending == true) return new ClaimOutcome(null, null);
        // A completed claim must carry both a usable token and the key, because the caller gets
        // the key back along with the activation.
        if (string.IsNullOrEmpty(reply.Token) || !LicenseVerifier.LooksLikeToken(reply.Token)
            || string.IsNullOrEmpty(reply.Key))
            throw Error(LicenseServerFailure.MalformedResponse);
        return new ClaimOutcome(new LicenseActivation(reply.Token, reply.TransfersLeft ?? 0), reply.Key);
    }

    /// <exception cref="LicenseServerException"></exception>
    public async Task DeactivateAsync(string key, string machine, CancellationToken ct = default) =>
        await PostAsync("deactivate", new Body(key, machine, Platform), ct).ConfigureAwait(false);

    private async Task<Reply> PostAsync(string path, object body, CancellationToken ct)
    {
        HttpResponseMessage response;
        try
        {
            // Only transport failures are caught here; HTTP error statuses still return a response
            // and are handled below.
            response = await _http.PostAsJsonAsync(new Uri(BaseUri, path), body, ct).ConfigureAwait(false);
        }
        catch (Exception e) when (e is HttpRequestException or TaskCanceledException)
        {
            // TaskCanceledException is a timeout here.
            throw Error(LicenseServerFailure.Network, inner: e);
        }

        using (response)
        {
            Reply? reply = null;
            // An unparseable body leaves reply null instead of throwing, so the status-based
            // mapping in Failure still runs.
            try { reply = await response.Content.ReadFromJsonAsync<Reply>(ct).ConfigureAwait(false); }
            catch (Exception e) when (e is JsonException or NotSupportedException or HttpRequestException) { }

            // Both conditions are required, so a 200 with ok false and a non-200 with ok true both
            // fail.
            if (response.StatusCode == HttpStatusCode.OK && reply is { Ok: true }) return reply;
            // If reply is null, the result is Unavailable whatever the status, so a non-JSON 404
            // maps there too. A 4xx with an unrecognised error code becomes Rejected, with the
            // server message or, for example, "HTTP 400".
            throw Failure((int)response.StatusCode, reply);
        }
    }

    /// <summary>Map an error reply to a typed failure.</summary>
    internal static LicenseServerException Failure(int status, Reply? reply) => (reply?.Error) switch
    {
        "active_elsewhere" => Error(LicenseServerFailure.ActiveElsewhere, reply!.TransfersLeft ?? 0),
        "transfer_limit" => Error(LicenseServerFailure.TransferLimit),
        "blocked" => Error(LicenseServerFailure.Blocked),
        "unknown_key" => Error(LicenseServerFailure.UnknownKey),
        "bad_key" => Error(LicenseServerFailure.BadKey),
        "wrong_platform" => Error(LicenseServerFailure.WrongPlatform),
        "seat_conflict" => Error(LicenseServerFailure.SeatConflict),
        "rate_limited" => Error(LicenseServerFailure.RateLimited),
        "upstream_unavailable" => Error(LicenseServerFailure.Unavailable),
        "unknown_checkout" or "checkout_expired" or "no_key" =>
            Error(LicenseServerFailure.PurchaseNotClaimable),
        // No reply, no status or a server error: the service itself is unavailable.
        _ => reply is null || status == 0 || status >= 500
            ? Error(LicenseServerFailure.Unavailable)
            // A code we don't know: the server is fine, the request is not.
            : new LicenseServerException(
                LicenseServerFailure.Rejected,
                "The license service refused this request: " + (reply.Message ?? $"HTTP {status}")),
    };

    /// <summary>
    /// transfersLeft is non-zero only when Failure passes it for ActiveElsewhere.
    /// </summary>
    private static LicenseServerException Error(
        LicenseServerFailure f, int transfersLeft = 0, Exception? inner = null) =>
        new(f, Describe(f), transfersLeft, inner);

    /// <summary>
    /// The default arm covers Rejected, though Failure builds that exception with its own message
    /// rather than this text.
    /// </summary>
    public static string Describe(LicenseServerFailure f) => f switch
    {
        LicenseServerFailure.ActiveElsewhere => "This license is active on another computer.",
        LicenseServerFailure.TransferLimit =>
            "This license has been moved too many times this year. Write to support@vendor.example and we'll sort it out.",
        LicenseServerFailure.Blocked => "This license was refunded or disputed and can't be activated.",
        LicenseServerFailure.UnknownKey => "That license key wasn't found. Check it against your receipt email.",
        LicenseServerFailure.BadKey => "That doesn't look like a Elrirex license key.",
        LicenseServerFailure.WrongPlatform => "This key is for Elrirex on another platform.",
        LicenseServerFailure.SeatConflict =>
            "This license is already in use. Write to support@vendor.example and we'll sort it out.",
        LicenseServerFailure.RateLimited => "Too many attempts. Try again in an hour.",
        LicenseServerFailure.Unavailable =>
            "The license service can't be reached right now. Your purchase is safe — try again in a few minutes.",
        LicenseServerFailure.Network =>
            "Elrirex couldn't connect to the license service. Check your internet connection and try again.",
        LicenseServerFailure.MalformedResponse =>
            "The license service sent an answer Elrirex didn't understand. Try again in a few minutes.",
        LicenseServerFailure.PurchaseNotClaimable =>
            "This purchase can't be finished here. Activate with the key from your receipt email, or write to support@vendor.example.",
        _ => "The license service refused this request.",
    };

    /// <summary>
    /// Force is nullable and has WhenWritingNull, so an unset Force leaves the key out of the JSON
    /// entirely.
    /// </summary>
    private sealed record Body(
        [property: JsonPropertyName("key")] string Key,
        [property: JsonPropertyName("machine")] string Machine,
        [property: JsonPropertyName("platform")] string Platform,
        [property: JsonPropertyName("force"), JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)] bool? Force = null);

    /// <summary>
    /// One shape serves every endpoint, and fields an endpoint does not send stay null. A missing
    /// "ok" deserialises as false, which PostAsync treats as failure.
    /// </summary>
    internal sealed record Reply(
        [property: JsonPropertyName("ok")] bool Ok,
        [property: JsonPropertyName("token")] string? Token,
        [property: JsonPropertyName("transfers_left")] int? TransfersLeft,
        [property: JsonPropertyName("error")] string? Error,
        [property: JsonPropertyName("message")] string? Message,
        [property: JsonPropertyName("pending")] bool? Pending = null,
        [property: JsonPropertyName("key")] string? Key = null,
        [property: JsonPropertyName("checkout_id")] string? CheckoutId = null,
        [property: JsonPropertyName("checkout_url")] string? CheckoutUrl = null,
        [property: JsonPropertyName("claim")] string? Claim = null);
}
