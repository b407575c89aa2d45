/*
 * Enumerations shared by licensing code: dictation display kinds, chip placement, licence load and
 * verify outcomes, server failure reasons, tiers, paywall reasons and transcription kinds.
 */
namespace VelviRo.Core.Licensing;

public enum DictationValueKind
{
    Minutes = 0,
    Seconds = 1,
    Spent = 2,
}

public enum FreeTierChipsPlacement
{
    Band = 0,
    Strip = 1,
}

public enum LicenseLoadResult
{
    Present = 0,
    Absent = 1,
    Unreadable = 2,
}

/// <summary>
/// Every value is explicit, so adding a member elsewhere never renumbers the existing failure
/// codes.
/// </summary>
public enum LicenseServerFailure
{
    ActiveElsewhere = 0,
    TransferLimit = 1,
    Blocked = 2,
    UnknownKey = 3,
    BadKey = 4,
    WrongPlatform = 5,
    SeatConflict = 6,
    RateLimited = 7,
    Unavailable = 8,
    Network = 9,
    MalformedResponse = 10,
    Rejected = 11,
    PurchaseNotClaimable = 12,
}

public enum LicenseTier
{
    Free = 0,
    Licensed = 1,
    LicenseExpiredForUpdates = 2,
}

public enum LicenseVerifyFailure
{
    Malformed = 0,
    BadSignature = 1,
    WrongProduct = 2,
    WrongMachine = 3,
    NotMachineBound = 4,
    NotConfigured = 5,
}

public enum PaywallReason
{
    DictationDailyLimit = 0,
    AudioTranscriptionLimit = 1,
    VideoTranscriptionLimit = 2,
    MeterUnavailable = 3,
}

/// <summary>
/// Audio and Video keep the two transcription budgets apart wherever the usage meter takes a kind.
/// </summary>
public enum TranscriptionKind
{
    Audio = 0,
    Video = 1,
}
