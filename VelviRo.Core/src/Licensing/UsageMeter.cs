using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using VelviRo.Core.Utilities;

namespace VelviRo.Core.Licensing;

/// <summary>
/// The free tier's meter: keeps the <see cref="UsageLedger"/> in a DPAPI-protected file under the
/// data folder and answers the budget checks <see cref="FeatureGate"/> asks. A ledger that is there
/// but will not read is set aside and the meter stays blocked, so nothing is granted on data that
/// cannot be verified; only a first launch, with no ledger at all, starts from a fresh one.
/// </summary>
public sealed class UsageMeter : IUsageMeter
{
    /// <summary>Free dictation per day, in seconds.</summary>
    public const double DictationSecondsPerDay = 10 * 60;
    /// <summary>Distinct audio sources a free install may transcribe.</summary>
    public const int AudioTranscriptionBudget = 3;
    /// <summary>Distinct video sources a free install may transcribe.</summary>
    public const int VideoTranscriptionBudget = 1;

    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("elrirex.usage.ledger.v1");

    public static UsageMeter Shared { get; } = new(Path.Combine(AppPaths.DataRoot, "usage.ledger"), new DpapiProtector());

    private readonly string _path;
    private readonly ILedgerProtector _protector;
    private readonly Func<DateTimeOffset> _now;
    private readonly object _gate = new();
    private UsageLedger? _ledger;
    private bool _loaded;

    internal UsageMeter(string path, ILedgerProtector protector, Func<DateTimeOffset>? now = null)
    {
        _path = path;
        _protector = protector;
        _now = now ?? (() => DateTimeOffset.Now);
    }

    /// <summary>True when the ledger could not be read or saved; every budget is then spent.</summary>
    public bool IsBlocked { get { lock (_gate) return Ledger() is null; } }

    public double DictationSecondsRemainingToday
    {
        get { lock (_gate) return Ledger()?.DictationRemaining(DictationSecondsPerDay) ?? 0; }
    }

    public int AudioTranscriptionsRemaining => Remaining(TranscriptionKind.Audio);
    public int VideoTranscriptionsRemaining => Remaining(TranscriptionKind.Video);

    public bool HasDictationBudget() => DictationSecondsRemainingToday > 0;

    public void ChargeDictation(double seconds)
    {
        if (!double.IsFinite(seconds) || seconds <= 0) return;
        lock (_gate)
        {
            if (Ledger() is not { } ledger) return;
            ledger.DictationSeconds += seconds;
            Save(ledger);
        }
    }

    public bool HasTranscriptionBudget(string key, TranscriptionKind kind)
    {
        lock (_gate) return Ledger()?.HasTranscriptionBudget(key, kind, BudgetFor(kind)) ?? false;
    }

    public void ChargeTranscription(string key, TranscriptionKind kind)
    {
        lock (_gate)
        {
            if (Ledger() is not { } ledger) return;
            ledger.Charge(key, kind);
            Save(ledger);
        }
    }

    /// <summary>Checks and charges under one lock, so two claims cannot both take the last credit.</summary>
    public bool TryClaimTranscription(string key, TranscriptionKind kind)
    {
        lock (_gate)
        {
            if (Ledger() is not { } ledger || !ledger.HasTranscriptionBudget(key, kind, BudgetFor(kind))) return false;
            ledger.Charge(key, kind);
            return Save(ledger);
        }
    }

    public bool IsAlreadyCharged(string key, TranscriptionKind kind)
    {
        lock (_gate) return Ledger()?.SpentKeys(kind).Contains(key) ?? false;
    }

    /// <summary>The credit a media file spends: its full path, case-folded, hashed.</summary>
    public static string CreditKeyForSource(string sourcePath) => Key("file:", sourcePath);

    /// <summary>The credit a recording folder spends, kept apart from any file's.</summary>
    public static string CreditKeyForRecordingFolder(string folderPath) =>
        Key("folder:", Path.TrimEndingDirectorySeparator(Path.GetFullPath(folderPath)));

    /// <summary>Video for the extensions the app lists as video, audio for everything else.</summary>
    public static TranscriptionKind KindForSource(string sourcePath) =>
        SupportedMediaFormats.VideoExtensions.Contains(Path.GetExtension(sourcePath).ToLowerInvariant())
            ? TranscriptionKind.Video
            : TranscriptionKind.Audio;

    private static string Key(string prefix, string path) =>
        Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(prefix + Path.GetFullPath(path).ToUpperInvariant())));

    private static int BudgetFor(TranscriptionKind kind) =>
        kind == TranscriptionKind.Video ? VideoTranscriptionBudget : AudioTranscriptionBudget;

    private int Remaining(TranscriptionKind kind)
    {
        lock (_gate) return Ledger() is { } ledger ? Math.Max(0, BudgetFor(kind) - ledger.SpentKeys(kind).Count) : 0;
    }

    private static int DayOf(DateTimeOffset now) => (int)(now.Date - DateTime.UnixEpoch.Date).TotalDays;

    /// <summary>The ledger, loaded once and rolled over to today; null while blocked. Call under _gate.</summary>
    private UsageLedger? Ledger()
    {
        var now = _now();
        if (!_loaded)
        {
            _loaded = true;
            _ledger = Load(now);
        }
        if (_ledger is { } ledger && ledger.Rollover(DayOf(now))) Save(ledger);
        return _ledger;
    }

    private UsageLedger? Load(DateTimeOffset now)
    {
        byte[] blob;
        try
        {
            if (!File.Exists(_path))
            {
                var fresh = UsageLedger.Fresh(DayOf(now), now.ToUnixTimeSeconds());
                return Save(fresh) ? fresh : null;
            }
            blob = File.ReadAllBytes(_path);
        }
        catch { return null; }
        try
        {
            var plain = _protector.Unprotect(blob, Entropy, DataProtectionScope.CurrentUser);
            return JsonSerializer.Deserialize<UsageLedger>(plain) ?? throw new JsonException("empty ledger");
        }
        catch
        {
            try { ProtectedBlobFile.SetAside(_path, blob, now); } catch { }
            return null;
        }
    }

    /// <summary>Writes the ledger; a failed write blocks the meter rather than letting use go unrecorded.</summary>
    private bool Save(UsageLedger ledger)
    {
        try
        {
            var plain = JsonSerializer.SerializeToUtf8Bytes(ledger);
            ProtectedBlobFile.Write(_path, _protector.Protect(plain, Entropy, DataProtectionScope.CurrentUser));
            return true;
        }
        catch
        {
            _ledger = null;
            return false;
        }
    }

    /// <summary>Windows DPAPI, user scope.</summary>
    private sealed class DpapiProtector : ILedgerProtector
    {
        public byte[] Protect(byte[] data, byte[] entropy, DataProtectionScope scope) =>
            ProtectedData.Protect(data, entropy, scope);

        public byte[] Unprotect(byte[] blob, byte[] entropy, DataProtectionScope scope) =>
            ProtectedData.Unprotect(blob, entropy, scope);
    }
}
