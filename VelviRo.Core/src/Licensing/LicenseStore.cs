using System.Security.Cryptography;
using System.Text;
using VelviRo.Core.Utilities;

namespace VelviRo.Core.Licensing;

/// <summary>
/// Persists the signed license token (and, while one is awaiting activation, its key) with
/// Windows DPAPI (user scope).
///
/// <para>
/// Entropy binds the blob to this application. A blob that fails to decrypt is treated as
/// unreadable — never loaded.
/// </para>
/// </summary>
public sealed class LicenseStore
{
    /// <summary>
    /// Changing this string makes every blob already written fail to decrypt and load as
    /// Unreadable.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("elrirex.license.token.v1");

    /// <summary>The stored license.</summary>
    public static LicenseStore Shared { get; } = new(() => Path.Combine(AppPaths.DataRoot, "license.token"));

    /// <summary>
    /// The license key itself, kept for the exchange that needs it back.
    /// </summary>
    public static LicenseStore KeyShared { get; } = new(() => Path.Combine(AppPaths.DataRoot, "license.key"));

    /// <summary>
    /// The pending checkout the next license claim belongs to.
    /// </summary>
    public static LicenseStore PendingCheckoutShared { get; } =
        new(() => Path.Combine(AppPaths.DataRoot, "checkout.pending"));

    private const string FileName = "license.token";

    private readonly Func<string> _pathFactory;

    public LicenseStore(Func<string> pathFactory) => _pathFactory = pathFactory;

    /// <summary>Three outcomes, because callers must not treat a read failure as proof of absence.</summary>
    public LicenseLoadResult TryLoad(out string? token)
    {
        token = null;

        string path;
        // A path that cannot be resolved counts as Unreadable, not Absent, so callers do not
        // conclude there is no license.
        try { path = _pathFactory(); }
        catch { return LicenseLoadResult.Unreadable; }

        byte[] protectedBlob;
        try
        {
            if (!File.Exists(path)) return LicenseLoadResult.Absent;
            protectedBlob = File.ReadAllBytes(path);   // elrirex:allow-blocking-io
        }
        catch
        {
            // A live license might be sitting right there behind a momentary lock.
            return LicenseLoadResult.Unreadable;
        }

        // An empty file counts as no license rather than a decrypt failure.
        if (protectedBlob.Length == 0) return LicenseLoadResult.Absent;

        try
        {
            // CurrentUser scope means a blob copied to another Windows account or machine will not
            // decrypt.
            var raw = ProtectedData.Unprotect(protectedBlob, Entropy, DataProtectionScope.CurrentUser);
            token = Encoding.UTF8.GetString(raw);
            // A blob that decrypts to blank text is treated as absent, matching Save's refusal to
            // write blanks.
            return string.IsNullOrWhiteSpace(token) ? LicenseLoadResult.Absent : LicenseLoadResult.Present;
        }
        catch (CryptographicException)
        {
            // Tampered or Entropy mismatch — never proceed with the tampered value.
            token = null;
            return LicenseLoadResult.Unreadable;
        }
    }

    /// <summary>Returns false when the license was not persisted, so the caller can say so.</summary>
    public bool Save(string rawToken)
    {
        // Blank input is refused, so a stored blob never decrypts to empty text.
        if (string.IsNullOrWhiteSpace(rawToken)) return false;

        string path;
        try { path = _pathFactory(); }
        catch { return false; }

        try
        {
            // Trimming here means the loaded value can differ from the argument by surrounding
            // whitespace.
            var plain = Encoding.UTF8.GetBytes(rawToken.Trim());
            var protectedBlob = ProtectedData.Protect(plain, Entropy, DataProtectionScope.CurrentUser);
            // Any failure in encryption or writing comes back as false instead of throwing.
            ProtectedBlobFile.Write(path, protectedBlob);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>Remove the stored license (and any interrupted write).</summary>
    public bool Clear()
    {
        try
        {
            var path = _pathFactory();
            if (File.Exists(path)) File.Delete(path);
            // The temp file left by an interrupted write is removed too, so it cannot outlive a
            // cleared license.
            var tmp = ProtectedBlobFile.TempPathFor(path);
            if (File.Exists(tmp)) File.Delete(tmp);
            // Success is judged by the file being gone, not by the calls having run.
            return !File.Exists(path);
        }
        catch
        {
            return false;
        }
    }
}
