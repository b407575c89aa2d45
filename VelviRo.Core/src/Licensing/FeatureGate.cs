using VelviRo.Core.Audio;

namespace VelviRo.Core.Licensing;

public sealed record PaywallContext(PaywallReason Reason)
{
    public string Message => Reason switch
    {
        PaywallReason.DictationDailyLimit =>
            "You've used today's free dictation. Unlock Pro for unlimited dictation, or come back tomorrow.",
        PaywallReason.AudioTranscriptionLimit =>
            "You've used all your free audio transcriptions. Unlock Pro for unlimited transcription.",
        PaywallReason.VideoTranscriptionLimit =>
            "You've used all your free video transcriptions. Unlock Pro for unlimited transcription.",
        PaywallReason.MeterUnavailable =>
            "Your free-tier usage data couldn't be verified. Unlock Pro to remove the limits.",
        _ =>
            "Unlock Pro to continue."
    };
}

/// <summary>
/// Central entitlement check. UI asks Can* first and raises the paywall when denied.
/// TryClaim* either records usage atomically or returns false; Charge* records usage
/// after it has happened. Pro licenses and ungated betas pass every check.
/// </summary>
public sealed class FeatureGate
{
    /// <summary>
    /// The shared instance is the only one flagged IsShared, so the test switch can open it without
    /// affecting gates built elsewhere.
    /// </summary>
    public static FeatureGate Shared { get; } = new(LicenseManager.Shared, UsageMeter.Shared) { BetaUngated = PublicBetaUngated, IsShared = true };

    // Test seam for the shared gate's switch. Production leaves it false.
    internal static bool SharedGateOpenForTesting;

    // Gating is ON unless BetaUngated is set, or the shared gate's test switch is open.
    internal const bool PublicBetaUngated = false;

    // private on purpose: call sites go through the read-only property below, which folds
    // in the shared gate's test switch. init stays public so object initializers still work.
    private readonly bool _betaUngated;
    internal bool IsShared { get; init; }

    public bool BetaUngated
    {
        // Reads the test switch on every check rather than at construction, so flipping it takes
        // effect on the already-built shared gate.
        get { return _betaUngated || (IsShared && SharedGateOpenForTesting); }
        init { _betaUngated = value; }
    }

    private readonly LicenseManager _license;
    private readonly IUsageMeter _meter;

    public FeatureGate(LicenseManager license, IUsageMeter meter)
    {
        _license = license;
        _meter = meter;
    }

    public event EventHandler<PaywallContext>? PaywallRequested;

    /// <summary>Signed Pro entitlement. Free usage never bypasses this.</summary>
    public bool IsPro => _license.IsPro;

    // ---- dictation -----------------------------------------------------
    public bool CanDictate() => BetaUngated || _license.IsPro || _meter.HasDictationBudget();
    /// <summary>
    /// Budget is checked per credit key, so whether a source already holds a credit is decided by
    /// the meter, not here.
    /// </summary>
    public bool CanTranscribe(string creditKey, TranscriptionKind kind) =>
        BetaUngated || _license.IsPro || _meter.HasTranscriptionBudget(creditKey, kind);

    public bool CanTranscribeSource(string sourcePath) =>
        CanTranscribe(UsageMeter.CreditKeyForSource(sourcePath), UsageMeter.KindForSource(sourcePath));

    public bool CanTranscribeRecordingFolder(string folderPath, TranscriptionKind kind) =>
        CanTranscribe(UsageMeter.CreditKeyForRecordingFolder(folderPath), kind);

    public bool TryClaimTranscriptionSource(string sourcePath)
    {
        if (BetaUngated || _license.IsPro)
            return true;
        // Files the processor can't handle are let through uncharged; the processing step itself
        // is left to reject them.
        if (!AudioFileProcessor.IsSupported(sourcePath))
            return true;
        // The meter checks and records in one call, so two concurrent claims cannot both spend the
        // last credit.
        return _meter.TryClaimTranscription(
            UsageMeter.CreditKeyForSource(sourcePath),
            UsageMeter.KindForSource(sourcePath));
    }

    public bool TryClaimTranscriptionRecordingFolder(string folderPath, TranscriptionKind kind)
    {
        if (BetaUngated || _license.IsPro)
            return true;
        return _meter.TryClaimTranscription(
            UsageMeter.CreditKeyForRecordingFolder(folderPath),
            kind);
    }

    /// <summary>Record usage after the free-tier dictation actually happens (seconds of speech).</summary>
    public void ChargeDictation(double seconds)
    {
        // Pro and ungated users are never metered, so their usage never counts against a later
        // downgrade.
        if (BetaUngated || _license.IsPro) return;
        _meter.ChargeDictation(seconds);
    }

    public void ChargeTranscriptionSource(string sourcePath)
    {
        if (BetaUngated || _license.IsPro)
            return;
        _meter.ChargeTranscription(UsageMeter.CreditKeyForSource(sourcePath), UsageMeter.KindForSource(sourcePath));
    }

    public void ChargeTranscriptionRecordingFolder(string folderPath, TranscriptionKind kind)
    {
        if (BetaUngated || _license.IsPro)
            return;
        _meter.ChargeTranscription(UsageMeter.CreditKeyForRecordingFolder(folderPath), kind);
    }

    public PaywallReason PaywallReasonForSource(string sourcePath)
    {
        // Anything not classed as video, including unknown kinds, is reported as the audio limit.
        if (UsageMeter.KindForSource(sourcePath) != TranscriptionKind.Video)
            return PaywallReason.AudioTranscriptionLimit;
        return PaywallReason.VideoTranscriptionLimit;
    }

    public void RequestPaywall(PaywallReason reason)
    {
        PaywallRequested?.Invoke(this, new PaywallContext(reason));
    }
}
