using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace VelviRo.Core.Licensing;

/// <summary>
/// Verifies an offline Ed25519-signed license entitlement for a product and machine.
/// </summary>
public sealed class LicenseVerifier
{
    private const string Prefix = "LSK1";

    /// <summary>
    /// The production public key this build trusts.
    /// </summary>
    public const string ProductionPublicKeyBase64 = "+kH1kfgtcKw6zwqQUKnfG1/EnJiw13WLGH4nwV1xU38=";

    /// <summary>
    /// The second public key this build trusts, beside the production one.
    /// </summary>
    public const string ServerPublicKeyBase64 = "5b4CEJUb2hJpDwuIrAAdw0Zwm9aIqYAQTessvFCV4jQ=";

    /// <summary>
    /// The product code of the Windows product.
    /// </summary>
    public const string WindowsProduct = "elrirex-win";

    private readonly IReadOnlyList<byte[]> _publicKeys;
    private readonly string _product;
    private readonly IMachineIdentity _machine;
    private readonly bool _requireMachineBinding;

    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseVerifier"/> class bound to one key.
    /// </summary>
    /// <param name="publicKeyBase64">The 32-byte Ed25519 public key, base64. Empty means unconfigured.</param>
    /// <param name="product">The expected product code.</param>
    /// <param name="machine">The supplier of this machine's own identifier.</param>
    /// <param name="requireMachineBinding">Whether to reject transferable licences.</param>
    public LicenseVerifier(
        string publicKeyBase64,
        string product,
        IMachineIdentity machine,
        bool requireMachineBinding = true)
        : this(new[] { publicKeyBase64 }, product, machine, requireMachineBinding)
    {
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="LicenseVerifier"/> class bound to a set of keys.
    /// </summary>
    /// <param name="publicKeysBase64">The 32-byte Ed25519 public keys, each base64. If any entry is
    /// empty or malformed, no key is kept and the verifier is unconfigured and fails closed.</param>
    /// <param name="product">The expected product code.</param>
    /// <param name="machine">The supplier of this machine's own identifier.</param>
    /// <param name="requireMachineBinding">Whether to reject transferable licences.</param>
    public LicenseVerifier(
        IReadOnlyList<string> publicKeysBase64,
        string product,
        IMachineIdentity machine,
        bool requireMachineBinding = true)
    {
        _product = product;
        _machine = machine;
        _requireMachineBinding = requireMachineBinding;

        var keys = new List<byte[]>();
        foreach (var publicKeyBase64 in publicKeysBase64)
        {
            try
            {
                // Any bad entry empties the whole list, so one mistyped key leaves the verifier
                // unconfigured rather than trusting a partial set.
                var bytes = Convert.FromBase64String(publicKeyBase64);
                if (bytes.Length != 32)
                {
                    keys.Clear();
                    break;
                }

                keys.Add(bytes);
            }
            catch (FormatException)
            {
                keys.Clear();
                break;
            }
        }

        _publicKeys = keys;
    }

    /// <summary>
    /// The signing keys this build trusts.
    /// </summary>
    public static readonly IReadOnlyList<string> TrustedPublicKeysBase64 =
        new[] { ProductionPublicKeyBase64, ServerPublicKeyBase64 };

    /// <summary>
    /// Gets whether a raw value is in the `LSK1.` token family.
    /// </summary>
    /// <param name="raw">The raw activation value.</param>
    /// <returns><see langword="true"/> when the value starts with the token marker.</returns>
    public static bool LooksLikeToken(string raw) => raw.Trim().StartsWith("LSK1.", StringComparison.Ordinal);

    /// <summary>
    /// Verifies the licence, returning its decoded payload, or throws if anything is wrong.
    /// </summary>
    /// <param name="raw">The raw activation value.</param>
    /// <returns>The decoded, verified payload.</returns>
    /// <exception cref="LicenseVerifyException">Unconfigured public key, malformed, bad signature,
    /// wrong product, or wrong machine.</exception>
    public LicensePayload Verify(string raw)
    {
        // With no keys, every token fails as NotConfigured rather than as a bad signature.
        if (_publicKeys.Count == 0)
        {
            throw Fail(LicenseVerifyFailure.NotConfigured);
        }

        // A null raw is treated like an empty one and fails as Malformed; surrounding whitespace
        // from pasting is ignored.
        var parts = (raw ?? string.Empty).Trim().Split('.');
        if (parts.Length != 3 || parts[0] != Prefix)
        {
            throw Fail(LicenseVerifyFailure.Malformed);
        }

        var payloadBytes = Base64UrlDecode(parts[1]);
        var signatureBytes = Base64UrlDecode(parts[2]);
        if (payloadBytes is null || signatureBytes is null)
        {
            throw Fail(LicenseVerifyFailure.Malformed);
        }

        // Ed25519 signatures are exactly 64 bytes; any other length cannot verify under any key.
        if (signatureBytes.Length != 64)
        {
            throw Fail(LicenseVerifyFailure.BadSignature);
        }

        // The signature is checked before the payload is parsed, so unsigned JSON never reaches
        // the deserializer.
        if (!VerifySignature(payloadBytes, signatureBytes))
        {
            throw Fail(LicenseVerifyFailure.BadSignature);
        }

        LicensePayload? payload;
        try
        {
            payload = JsonSerializer.Deserialize<LicensePayload>(payloadBytes);
        }
        catch (JsonException)
        {
            throw Fail(LicenseVerifyFailure.Malformed);
        }

        if (payload is null)
        {
            throw Fail(LicenseVerifyFailure.Malformed);
        }

        // Ordinal and case-sensitive, so "Elrirex-win" is a different product.
        if (!string.Equals(payload.Product, _product, StringComparison.Ordinal))
        {
            throw Fail(LicenseVerifyFailure.WrongProduct);
        }

        var boundMachine = payload.Machine;
        // A missing or blank machine means transferable, accepted only when binding is not
        // required.
        if (string.IsNullOrWhiteSpace(boundMachine))
        {
            if (_requireMachineBinding)
            {
                throw Fail(LicenseVerifyFailure.NotMachineBound);
            }

            return payload;
        }

        // Case-insensitive because the local identifier is lower-case hex while the token may
        // carry upper case.
        if (!string.Equals(boundMachine, _machine.Current, StringComparison.OrdinalIgnoreCase))
        {
            throw Fail(LicenseVerifyFailure.WrongMachine);
        }

        return payload;
    }

    /// <summary>
    /// Verifies the licence without throwing.
    /// </summary>
    /// <param name="raw">The raw activation value.</param>
    /// <param name="payload">On success, the decoded payload; otherwise <see langword="null"/>.</param>
    /// <param name="failure">On failure, the reason.</param>
    /// <returns><see langword="true"/> when the licence is valid; otherwise <see langword="false"/>.</returns>
    public bool TryVerify(string raw, out LicensePayload? payload, out LicenseVerifyFailure failure)
    {
        try
        {
            payload = Verify(raw);
            // Failure has no meaning on success; it is set only because out parameters must be
            // assigned.
            failure = LicenseVerifyFailure.Malformed;
            return true;
        }
        catch (LicenseVerifyException ex)
        {
            payload = null;
            failure = ex.Reason;
            return false;
        }
    }

    private bool VerifySignature(byte[] message, byte[] signature)
    {
        // Any trusted key that verifies is enough; the order of keys does not change the outcome.
        foreach (var publicKey in _publicKeys)
        {
            try
            {
                var verifier = new Ed25519Signer();
                verifier.Init(forSigning: false, new Ed25519PublicKeyParameters(publicKey, 0));
                verifier.BlockUpdate(message, 0, message.Length);
                if (verifier.VerifySignature(signature))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // A malformed key or signature for one candidate never decides the outcome.
            }
        }

        return false;
    }

    private static LicenseVerifyException Fail(LicenseVerifyFailure reason) =>
        new(reason, LicenseVerifyException.Describe(reason));

    private static byte[]? Base64UrlDecode(string s)
    {
        if (string.IsNullOrEmpty(s))
        {
            return null;
        }

        var base64 = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored from the length: a remainder of 2 adds "==", 3 adds "=", while 1 can
        // never come from whole bytes.
        var remainder = base64.Length % 4;
        if (remainder == 1)
        {
            return null;
        }

        if (remainder != 0)
        {
            base64 += new string('=', 4 - remainder);
        }

        try
        {
            return Convert.FromBase64String(base64);
        }
        catch (FormatException)
        {
            return null;
        }
    }

    /// <summary>
    /// Gets the shared verifier bound to the trusted keys, the Windows product, and this machine.
    /// </summary>
    /// <value>A verifier over <see cref="TrustedPublicKeysBase64"/> and the Windows product.</value>
    public static LicenseVerifier Default { get; } = new(
        TrustedPublicKeysBase64,
        "elrirex-win",
        MachineIdentity.Shared);
}
