namespace VelviRo.Core.Licensing;

/// <summary>
/// Resolves the entitlement from the stored licence token.
/// </summary>
public sealed class TokenEntitlementSource : IEntitlementSource
{
    /// <summary>
    /// Gets the default source over the shared store and verifier.
    /// </summary>
    /// <value>A source over <see cref="LicenseStore.Shared"/> and <see cref="LicenseVerifier.Default"/>.</value>
    public static TokenEntitlementSource Default { get; } = new(
        LicenseStore.Shared,
        LicenseVerifier.Default);

    private readonly LicenseStore _store;
    private readonly LicenseVerifier _verifier;
    private readonly Func<DateTimeOffset> _now;

    /// <summary>
    /// Initializes a new instance of the <see cref="TokenEntitlementSource"/> class.
    /// </summary>
    /// <param name="store">The licence file to read.</param>
    /// <param name="verifier">The verifier that decides whether the token is genuine.</param>
    /// <param name="now">The clock; defaults to the system UTC clock.</param>
    public TokenEntitlementSource(
        LicenseStore store,
        LicenseVerifier verifier,
        Func<DateTimeOffset>? now = null)
    {
        _store = store;
        _verifier = verifier;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Resolves the current entitlement from the stored token.
    /// </summary>
    public LicenseState Resolve()
    {
        var load = _store.TryLoad(out var raw);
        // Anything short of a parsed file, including missing or set-aside, is the free tier.
        if (load != LicenseLoadResult.Present || raw is null)
        {
            return LicenseState.Free;
        }

        // The failure reason is discarded here; every rejected token resolves to free.
        if (!_verifier.TryVerify(raw, out var payload, out _) || payload is null)
        {
            return LicenseState.Free;
        }

        // Expiry is judged against the injected clock, so tests can move time without touching the
        // token.
        return LicenseState.Pro(payload.ExpiresUtc, _now());
    }
}
