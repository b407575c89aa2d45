namespace VelviRo.Core.Licensing;

/// <summary>Snapshot of licensing state.</summary>
public readonly record struct LicenseState(LicenseTier Tier, DateTimeOffset? UpdatesValidUntil)
{
    /// <summary>
    /// Free carries no update date, so CanReceiveUpdates is false for it.
    /// </summary>
    public static readonly LicenseState Free = new(LicenseTier.Free, null);

    /// <summary>
    /// A license past its update window keeps every feature but no longer receives updates.
    /// </summary>
    public static LicenseState Pro(DateTimeOffset? updatesValidUntil, DateTimeOffset now) =>
        updatesValidUntil is { } v && now >= v
            ? new(LicenseTier.LicenseExpiredForUpdates, v)
            : new(LicenseTier.Licensed, updatesValidUntil);

    /// <summary>
    /// Both paid tiers count as Pro; only update eligibility tells them apart.
    /// </summary>
    public bool IsPro => Tier is LicenseTier.Licensed or LicenseTier.LicenseExpiredForUpdates;

    /// <summary>
    /// No end date means updates never lapse. This reads the clock on every call, so a state built
    /// by Pro can stop allowing updates later without being rebuilt.
    /// </summary>
    public bool CanReceiveUpdates =>
        Tier == LicenseTier.Licensed
        && (UpdatesValidUntil is not { } t || t > DateTimeOffset.UtcNow);
}
