/*
 * Licence channel contract: it names itself, validates asynchronously and restores a purchase.
 * LicenseKind lists the unlicensed, trial, expired-trial and licensed states.
 */
using System.Threading;
using System.Threading.Tasks;

namespace VelviRo.Core.Platform;

public interface ILicenseChannel
{
    string ChannelName { get; }

    Task<LicenseStatus> ValidateAsync(CancellationToken cancellationToken = default);

    Task<bool> RestorePurchaseAsync(CancellationToken cancellationToken = default);
}

public enum LicenseKind
{
    Unlicensed = 0,
    Trial = 1,
    TrialExpired = 2,
    Licensed = 3,
}
