using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;

namespace VelviRo.Core.Licensing;

/// <summary>
/// Central source of Pro status. Holds the single resolved state; everything else
/// asks FeatureGate, never reads storage. Activation is software (key + signed token);
/// the protocol is swappable without touching gated call sites.
/// </summary>
public sealed class LicenseManager
{
    public static LicenseManager Shared { get; } =
        new(TokenEntitlementSource.Default, LicenseStore.Shared, LicenseVerifier.Default,
            LicenseStore.KeyShared, LicenseServerClient.Shared,
            () => MachineIdentity.Shared.Current, LicenseStore.PendingCheckoutShared);

    private readonly IEntitlementSource _entitlement;
    private readonly LicenseStore _store;
    private readonly LicenseVerifier _verifier;
    private readonly LicenseStore _keyStore;
    private readonly LicenseServerClient _server;
    private readonly Func<string> _machineId;
    private readonly LicenseStore _pendingStore;
    private readonly object _gate = new();
    private LicenseState _state;

    public LicenseManager(IEntitlementSource entitlement, LicenseStore store, LicenseVerifier verifier,
        LicenseStore? keyStore = null, LicenseServerClient? server = null,
        Func<string>? machineId = null, LicenseStore? pendingStore = null)
    {
        // Without an injected store each instance gets a uniquely named temp file, so instances
        // never share pending or key state.
        _pendingStore = pendingStore ?? new LicenseStore(() =>
            Path.Combine(Path.GetTempPath(), $"elrirex-pending-{Guid.NewGuid():N}"));
        _entitlement = entitlement;
        _store = store;
        _verifier = verifier;
        _keyStore = keyStore ?? new LicenseStore(() =>
            Path.Combine(Path.GetTempPath(), $"elrirex-key-{Guid.NewGuid():N}"));
        _server = server ?? LicenseServerClient.Shared;
        _machineId = machineId ?? (() => MachineIdentity.Shared.Current);
        // State is resolved once at construction; later changes to storage are seen only after
        // Refresh.
        _state = _entitlement.Resolve();
    }

    /// <summary>
    /// Accepts a license key: validates+stores the token, then remembers the key so
    /// this PC can manage its seat. Also accepts a pasted token directly, for handoffs.
    /// <paramref name="moveHere"/> frees whichever machine currently holds the single
    /// seat, first.
    /// </summary>
    /// <exception cref="LicenseServerException">The key didn't check out, or the seat is taken (carries the server's own message).</exception>
    /// <exception cref="LicenseVerifyException">The server said yes but the token failed local verification.</exception>
    public async Task<LicenseActivation?> ActivateKeyAsync(string raw, bool moveHere = false,
        System.Threading.CancellationToken ct = default)
    {
        var key = (raw ?? string.Empty).Trim();
        if (key.Length == 0)
            throw new LicenseServerException(
                LicenseServerFailure.BadKey, LicenseServerClient.Describe(LicenseServerFailure.BadKey), 0);

        // A pasted token is activated directly and any stored key is cleared, since no key is
        // known for deactivating that seat.
        if (LicenseVerifier.LooksLikeToken(key))
        {
            Activate(key);
            _keyStore.Clear();
            return null;
        }

        var machine = _machineId();
        // An empty machine ID would bind the seat to nothing, so activation stops before calling
        // the server.
        if (string.IsNullOrEmpty(machine))
            throw new LicenseServerException(LicenseServerFailure.BadKey,
                "This PC's machine ID could not be read, so the license can't be bound to it. Write to support@vendor.example.", 0);

        var activation = await _server.ActivateAsync(key, machine, moveHere, ct).ConfigureAwait(false);
        // The key is saved only after the token verifies and persists, so a failed activation
        // leaves no key behind.
        Activate(activation.Token);
        _keyStore.Save(key);
        return activation;
    }

    /// <summary>Frees this PC's seat and signs it out.</summary>
    public async Task<LicenseState> DeactivateThisPcAsync(System.Threading.CancellationToken ct = default)
    {
        // Without a stored key the server is not told; the local sign-out still happens.
        if (_keyStore.TryLoad(out var key) is LicenseLoadResult.Present && !string.IsNullOrEmpty(key))
            await _server.DeactivateAsync(key, _machineId(), ct).ConfigureAwait(false);

        _keyStore.Clear();
        return Deactivate();
    }

    /// <summary>
    /// A purchase whose completion hasn't been delivered to this PC yet. <c>Started</c>
    /// rides along so the auto-resume can give up on old checkouts. Null means nothing
    /// is pending or the stored record can't be read.
    /// </summary>
    public CheckoutSession? PendingCheckout
    {
        get
        {
            // Missing, unreadable or malformed records all read as null, so callers treat them as
            // nothing pending.
            if (_pendingStore.TryLoad(out var raw) != LicenseLoadResult.Present || raw is null)
                return null;
            try
            {
                return JsonSerializer.Deserialize<CheckoutSession>(raw);
            }
            catch (JsonException)
            {
                return null;
            }
        }
    }

    public void RememberPendingCheckout(CheckoutSession checkout)
    {
        _pendingStore.Save(JsonSerializer.Serialize(checkout));
    }

    public void ForgetPendingCheckout()
    {
        _pendingStore.Clear();
    }

    /// <summary>
    /// Takes the key a purchase issued and binds it to this PC. Returns false while the
    /// purchase hasn't completed yet; on success the pending checkout is forgotten.
    /// </summary>
    public async Task<bool> ClaimPurchaseAsync(CheckoutSession checkout, bool moveHere = false,
        System.Threading.CancellationToken ct = default)
    {
        var machine = _machineId();
        if (string.IsNullOrEmpty(machine))
            throw new LicenseServerException(LicenseServerFailure.BadKey,
                "This PC's machine ID could not be read, so the license can't be bound to it. Write to support@vendor.example.", 0);

        var outcome = await _server.ClaimAsync(checkout, machine, moveHere, ct).ConfigureAwait(false);
        if (outcome.Pending)
            return false;

        var token = outcome.Activation!.Token;
        // Verified before the key is saved, so a bad token from the server never leaves a stored
        // key behind.
        _verifier.Verify(token);

        // A key that can't be deactivated would strand the seat forever, so store it
        // before the token is accepted, and undo it if persisting the token fails.
        _keyStore.Save(outcome.Key!);
        try
        {
            Activate(token);
        }
        catch
        {
            _keyStore.Clear();
            throw;
        }
        // Forgotten only after activation succeeds, so a failure leaves the checkout to be resumed
        // later.
        ForgetPendingCheckout();
        return true;
    }

    /// <summary>
    /// Asks the server whether a remembered purchase has completed, and activates if it
    /// has.
    /// </summary>
    public async Task ResumePendingPurchaseAsync(System.Threading.CancellationToken ct = default)
    {
        // Already Pro means any pending purchase is moot, so the server is not asked.
        if (IsPro) return;
        if (PendingCheckout is not { } checkout) return;

        // A checkout older than two days is given up on.
        if (DateTimeOffset.UtcNow - checkout.Started > TimeSpan.FromDays(2))
        {
            ForgetPendingCheckout();
            return;
        }

        try
        {
            // Never moves the seat from another PC; that needs an explicit user choice.
            await ClaimPurchaseAsync(checkout, false, ct).ConfigureAwait(false);
        }
        catch (LicenseServerException ex) when (ex.Failure == LicenseServerFailure.PurchaseNotClaimable)
        {
            // A refunded or abandoned purchase can't come true later, so stop asking.
            ForgetPendingCheckout();
        }
        catch (Exception ex) when (ex is LicenseServerException or LicenseVerifyException)
        {
            // Transient: keep the pending checkout, ask again next time.
        }
    }

    /// <summary>"••••••••-WDYY" for the key this PC activated with, or null if it didn't.</summary>
    public string? MaskedKey()
    {
        // Keys of four characters or fewer would be shown entirely by the mask, so none is
        // returned.
        if (_keyStore.TryLoad(out var key) is not LicenseLoadResult.Present || key is null || key.Length <= 4)
            return null;
        return "••••••••-" + key[^4..];
    }

    public event EventHandler<LicenseState>? StateChanged;

    public LicenseState State
    {
        get { lock (_gate) return _state; }
    }

    public bool IsPro => State.IsPro;

    /// <summary>Re-reads the stored license and updates state (call on app start / resume).</summary>
    public LicenseState Refresh()
    {
        // Resolved outside the lock; only the compare-and-swap is guarded.
        var next = _entitlement.Resolve();
        bool changed;
        lock (_gate)
        {
            changed = next != _state;
            _state = next;
        }
        // Raised outside the lock so handlers can read State without blocking, and only on a real
        // change.
        if (changed) StateChanged?.Invoke(this, next);
        return next;
    }

    /// <exception cref="LicenseVerifyException">The token is malformed or its signature doesn't check out.</exception>
    public LicenseState Activate(string rawToken)
    {
        _verifier.Verify(rawToken);
        // Verification runs before saving, so an invalid token never reaches storage.
        if (!_store.Save(rawToken))
            throw new InvalidOperationException("The license was valid but could not be saved.");
        return Refresh();
    }

    public LicenseState Deactivate()
    {
        _store.Clear();
        return Refresh();
    }
}
