using System.Security.Cryptography;
using System.Text;
using Microsoft.Win32;

namespace VelviRo.Core.Licensing;

/// <summary>
/// This machine's identifier for licence binding: the SHA-256 of the Windows MachineGuid.
/// </summary>
public sealed class MachineIdentity : IMachineIdentity
{
    /// <summary>
    /// Gets the machine identifier shared process-wide.
    /// </summary>
    /// <value>The shared machine identifier.</value>
    public static MachineIdentity Shared { get; } = new();

    private readonly Lazy<string> _current;

    /// <summary>
    /// Initializes a new instance of the <see cref="MachineIdentity"/> class.
    /// </summary>
    public MachineIdentity()
    {
        // Computed once; the registry read and hash run on first use only, even with concurrent
        // callers.
        _current = new Lazy<string>(Compute, isThreadSafe: true);
    }

    /// <summary>
    /// Gets this machine's fingerprint, computed once on first use.
    /// </summary>
    /// <value>The lower-case hexadecimal SHA-256 of the machine identifier, or empty when unavailable.</value>
    public string Current => _current.Value;

    private static string Compute()
    {
        var raw = ReadMachineGuid();
        // An unreadable MachineGuid gives an empty identifier, which never matches a non-blank
        // machine in a token.
        if (string.IsNullOrWhiteSpace(raw))
        {
            return string.Empty;
        }

        var bytes = Encoding.UTF8.GetBytes(raw.Trim());
        // Only the hash leaves the machine: "abc" would hash to 64 lower-case hex characters.
        return Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();
    }

    private static string? ReadMachineGuid()
    {
        try
        {
            // The 64-bit view is forced so a 32-bit process reads the same value as a 64-bit one.
            using var key = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
            using var crypto = key.OpenSubKey(CryptographyKey, writable: false);
            return crypto?.GetValue(MachineGuidValue) as string;
        }
        catch (Exception)
        {
            return null;
        }
    }

    private const string CryptographyKey = @"SOFTWARE\Microsoft\Cryptography";
    private const string MachineGuidValue = "MachineGuid";
}
