/*
 * Checks how MicrophoneAccessClassifier turns stored consent, policy and device count into a
 * status when no open attempt was made. A deny for this app or by policy wins, zero devices means
 * no device, and otherwise unknown settings stay Undetermined.
 */
using VelviRo.Core.Platform;
using Xunit;

namespace VelviRo.Tests;

public class MicrophoneAccessTests
{
    [Fact]
    public void WithoutAnOpenAttemptTheStoredSettingsDecide()
    {
        MicrophoneAccessStatus Status(MicrophoneAccessFacts facts) => MicrophoneAccessClassifier.Classify(facts).Status;

        Assert.Equal(MicrophoneAccessStatus.Denied, Status(new() { ThisAppConsent = ConsentSetting.Deny }));
        Assert.Equal(MicrophoneAccessStatus.Denied, Status(new() { PolicyForcesDeny = true }));
        Assert.Equal(MicrophoneAccessStatus.NoDeviceFound, Status(new() { ActiveCaptureDeviceCount = 0 }));
        Assert.Equal(MicrophoneAccessStatus.Allowed, Status(new() { UserConsent = ConsentSetting.Allow, ActiveCaptureDeviceCount = 1 }));
        // An explicit Absent for this app keeps the result Undetermined, even with user and
        // desktop consent allowing and a device present.
        Assert.Equal(MicrophoneAccessStatus.Undetermined,
            Status(new() { UserConsent = ConsentSetting.Allow, DesktopAppConsent = ConsentSetting.Allow, ThisAppConsent = ConsentSetting.Absent, ActiveCaptureDeviceCount = 1 }));
        // Empty facts give Undetermined, so an unset device count is not read as zero devices.
        Assert.Equal(MicrophoneAccessStatus.Undetermined, Status(new()));
    }
}
