/*
 * Holds the inputs and the verdict of a microphone access check as immutable records. Facts are
 * set through init-only properties. The result derives CanRecord and OffersPrivacySettings from
 * Status alone, so Unknown and Denied both offer the settings link while only Allowed permits
 * recording.
 */
namespace VelviRo.Core.Platform;

/// <summary>
/// Raw inputs describing microphone access state.
/// </summary>
public sealed record MicrophoneAccessFacts
{
    /// <summary>
    /// Null stays distinct from zero, so an absent count and an empty one can be told apart.
    /// </summary>
    public int? ActiveCaptureDeviceCount { get; init; }

    /// <summary>
    /// The user, desktop-app and this-app consent levels are kept as separate values; this record
    /// never combines them.
    /// </summary>
    public ConsentSetting UserConsent { get; init; }

    public ConsentSetting DesktopAppConsent { get; init; }

    public ConsentSetting ThisAppConsent { get; init; }

    /// <summary>
    /// True when effective MDM-style coercion denies microphone.
    /// </summary>
    public bool? PolicyForcesDeny { get; init; }

    public CapabilitySignal Capability { get; init; }

    public MicOpenOutcome OpenOutcome { get; init; }

    /// <summary>
    /// A record built without this set holds 0.
    /// </summary>
    public int OpenHResult { get; init; }
}

/// <summary>
/// Outcome of a microphone access check.
/// </summary>
public sealed record MicrophoneAccessResult(
    MicrophoneAccessStatus Status,
    MicrophoneAccessEvidence Evidence,
    string Headline,
    string Guidance,
    string Diagnostic)
{
    /// <summary>
    /// True only when recording may proceed.
    /// </summary>
    public bool CanRecord => Status == MicrophoneAccessStatus.Allowed;

    /// <summary>
    /// Indicates whether the UI should offer the privacy/microphone settings deep-link.
    /// </summary>
    public bool OffersPrivacySettings =>
        Status is MicrophoneAccessStatus.Unknown or MicrophoneAccessStatus.Denied;
}
