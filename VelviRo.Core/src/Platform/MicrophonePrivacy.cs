/*
 * Types for working out microphone access. They cover the capability and consent readings, the
 * outcome of trying to open a device, how strong the evidence is, and the overall access status.
 * The service contract checks access, describes a failure and opens the privacy settings.
 */
using System;
using System.Security;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Win32;
using NAudio.CoreAudioApi;
using NAudio.Wave;
using VelviRo.Core.Audio;

namespace VelviRo.Core.Platform;

public enum ConsentSetting
{
    Unreadable = 0,
    Absent = 1,
    Allow = 2,
    Deny = 3,
}

public enum MicrophoneAccessEvidence
{
    None = 0,
    Reported = 1,
    Verified = 2,
}

public enum MicrophoneAccessStatus
{
    Undetermined = 0,
    Allowed = 1,
    Denied = 2,
    NoDeviceFound = 3,
    DeviceUnavailable = 4,
}

public interface IMicrophoneAccess
{
    /// <summary>
    /// Returns the access result asynchronously; the probeDevice flag is passed on to the check,
    /// and the token cancels it.
    /// </summary>
    Task<MicrophoneAccessResult> CheckAsync(bool probeDevice, CancellationToken cancellationToken = default);

    /// <summary>
    /// Turns an exception raised by an earlier capture attempt into an access result.
    /// </summary>
    Task<MicrophoneAccessResult> DescribeFailureAsync(Exception failure, CancellationToken cancellationToken = default);

    bool OpenPrivacySettings();
}
