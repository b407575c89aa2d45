/*
 * Holds the inputs and the verdict of a microphone access check as immutable records. Facts are
 * set through init-only properties. The result derives CanRecord and OffersPrivacySettings from
 * Status alone, so Undetermined and Denied both offer the settings link while only Allowed permits
 * recording.
 */
namespace VelviRo.Core.Platform;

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
        Status is MicrophoneAccessStatus.Undetermined or MicrophoneAccessStatus.Denied;
}
