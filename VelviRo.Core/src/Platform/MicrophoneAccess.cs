using System.Runtime.InteropServices;

namespace VelviRo.Core.Platform;

/// <summary>
/// What opening a capture device returned, reduced to the answers that matter
/// here. <see cref="MicrophoneAccessClassifier"/> collapses the HRESULTs an open
/// attempt can surface into exactly these.
/// </summary>
public enum MicOpenOutcome
{
    /// <summary>No open was tried; the stored settings decide.</summary>
    NotAttempted = 0,

    /// <summary>The device opened.</summary>
    Succeeded,

    /// <summary>E_ACCESSDENIED: Windows refused access.</summary>
    AccessDenied,

    /// <summary>No capture endpoint at all — this PC has no microphone to give.</summary>
    NoCaptureDevice,

    /// <summary>AUDCLNT_E_DEVICE_IN_USE: another app holds the device.</summary>
    DeviceInUse,

    /// <summary>Anything else: a device fault, a USB mic that had gone.</summary>
    Failed,
}

/// <summary>
/// The microphone-consent state that could be read. Every property is
/// independent of the others; the classifier works from the combination.
/// </summary>
public sealed record MicrophoneAccessFacts
{
    /// <summary>This app's own ConsentStore value.</summary>
    public ConsentSetting ThisAppConsent { get; init; }

    /// <summary>The "Let desktop apps access your microphone" setting.</summary>
    public ConsentSetting DesktopAppConsent { get; init; }

    /// <summary>
    /// The global "Microphone access" consent; a Deny here is checked after the per-app and
    /// desktop-app values, so those produce the more specific guidance.
    /// </summary>
    public ConsentSetting UserConsent { get; init; }

    /// <summary>
    /// True when policy forces microphone access off; null when it could not be read.
    /// </summary>
    public bool? PolicyForcesDeny { get; init; }

    /// <summary>
    /// The active capture device count, when it could be read at all. 0 yields
    /// <see cref="MicrophoneAccessStatus.NoDeviceFound"/>.
    /// </summary>
    public int? ActiveCaptureDeviceCount { get; init; }

    /// <summary>What a live open attempt returned.</summary>
    public MicOpenOutcome OpenOutcome { get; init; }

    /// <summary>The HRESULT behind an open failure, kept for the diagnostic.</summary>
    public int OpenHResult { get; init; }

    /// <summary>The answer of <c>AppCapability.CheckAccess</c>, when a caller can supply it.</summary>
    public CapabilitySignal Capability { get; init; }
}

/// <summary>
/// The answer of <c>AppCapability.CheckAccess</c>; <see cref="DidNotResolve"/> is
/// never read as a verdict.
/// </summary>
public enum CapabilitySignal
{
    /// <summary>The API could not be resolved.</summary>
    DidNotResolve,

    /// <summary>
    /// Counts as a verdict only after every deny check and the device checks have passed.
    /// </summary>
    Allowed,

    /// <summary>
    /// Read as Denied, just like UserPromptRequired, ahead of the device count.
    /// </summary>
    Denied,

    /// <summary>Windows would have to prompt.</summary>
    UserPromptRequired,

    /// <summary>
    /// Falls through every check, like DidNotResolve, so on its own it can lead only to
    /// Undetermined.
    /// </summary>
    Unknown,
}

/// <summary>
/// Turns a set of independently-obtained facts into one answer the UI can show.
///
/// <para><b>The read order</b>:</para>
/// <list type="number">
///   <item>A live open that succeeded, was refused, or found no device decides.</item>
///   <item>Policy forces deny → Denied, because the user cannot change it.</item>
///   <item>This app's ConsentStore value = Deny → Denied.</item>
///   <item>Desktop-app setting = Deny → Denied.</item>
///   <item>User consent = Deny → Denied.</item>
///   <item>AppCapability reports Denied or UserPromptRequired → Denied.</item>
///   <item>0 active capture devices → NoDeviceFound.</item>
///   <item>A device that is in use or would not open → DeviceUnavailable.</item>
///   <item>AppCapability Allowed, or a stored Allow with a device present → Allowed.</item>
///   <item>Otherwise → Undetermined.</item>
/// </list>
/// </summary>
public static class MicrophoneAccessClassifier
{
    /// <summary>
    /// HRESULTs are signed ints in .NET, so unchecked casts are needed to write codes with the high
    /// bit set as constants.
    /// </summary>
    private const int E_ACCESSDENIED = unchecked((int)0x80070005);
    private const int ERROR_NOT_FOUND = unchecked((int)0x80070490);
    private const int AUDCLNT_E_DEVICE_INVALIDATED = unchecked((int)0x88890004);
    private const int AUDCLNT_E_DEVICE_IN_USE = unchecked((int)0x8889000A);
    private const int AUDCLNT_E_SERVICE_NOT_RUNNING = unchecked((int)0x88890010);
    private const int MF_E_NO_CAPTURE_DEVICES_AVAILABLE = unchecked((int)0xC00DABE0);

    /// <summary>
    /// ConsentStore values are compared against these ignoring case, after trimming.
    /// </summary>
    public const string ConsentAllow = "Allow";
    public const string ConsentDeny = "Deny";

    /// <summary>
    /// Maps a raw ConsentStore value to the enum. Only "Allow" and "Deny"
    /// (case-insensitive, trimmed) are recognised; anything else, and a missing
    /// value, is <see cref="ConsentSetting.Absent"/>.
    /// </summary>
    public static ConsentSetting ParseConsent(string? raw) =>
        raw?.Trim() switch
        {
            null or "" => ConsentSetting.Absent,
            var v when v.Equals(ConsentAllow, StringComparison.OrdinalIgnoreCase) => ConsentSetting.Allow,
            var v when v.Equals(ConsentDeny, StringComparison.OrdinalIgnoreCase) => ConsentSetting.Deny,
            _ => ConsentSetting.Absent,
        };

    /// <summary>
    /// Collapses a device-open HRESULT to the outcomes the classifier acts on.
    /// Unrecognised codes are <see cref="MicOpenOutcome.Failed"/>.
    /// </summary>
    public static MicOpenOutcome ClassifyHResult(int hresult) => hresult switch
    {
        0 => MicOpenOutcome.Succeeded,
        E_ACCESSDENIED => MicOpenOutcome.AccessDenied,
        ERROR_NOT_FOUND or MF_E_NO_CAPTURE_DEVICES_AVAILABLE => MicOpenOutcome.NoCaptureDevice,
        AUDCLNT_E_DEVICE_IN_USE => MicOpenOutcome.DeviceInUse,
        AUDCLNT_E_DEVICE_INVALIDATED or AUDCLNT_E_SERVICE_NOT_RUNNING => MicOpenOutcome.Failed,
        _ => MicOpenOutcome.Failed,
    };

    /// <summary>
    /// Collapses an open attempt's failure. Walks the cause chain and takes the
    /// first meaningful answer rather than assuming one wrapper.
    ///
    /// An <see cref="UnauthorizedAccessException"/> anywhere in the chain is
    /// reported as access denied, regardless of its HRESULT.
    /// </summary>
    public static (MicOpenOutcome Outcome, int HResult) ClassifyException(Exception failure)
    {
        // Starts at the outermost exception, so a specific outer code wins over a different inner
        // one.
        var cause = failure;
        while (cause != null)
        {
            // Checked by type before the HRESULT, so an UnauthorizedAccessException carrying an
            // unusual code still reads as denied.
            if (cause is UnauthorizedAccessException)
                return (MicOpenOutcome.AccessDenied, E_ACCESSDENIED);

            // Succeeded (HRESULT 0) and Failed are not answers worth stopping for, so the walk
            // continues into InnerException.
            var outcome = ClassifyHResult(cause.HResult);
            if (outcome is not (MicOpenOutcome.Succeeded or MicOpenOutcome.Failed))
                return (outcome, cause.HResult);
            cause = cause.InnerException;
        }
        // Nothing in the chain was recognised; the outermost HRESULT is kept for the diagnostic.
        return (MicOpenOutcome.Failed, failure?.HResult ?? 0);
    }

    /// <summary>
    /// Decides the access status from the facts, in the order described on the class.
    /// </summary>
    public static MicrophoneAccessResult Classify(MicrophoneAccessFacts facts)
    {
        // The facts record is required; each of its properties may be left at its default.
        ArgumentNullException.ThrowIfNull(facts);

        // Only a live open that succeeded, was refused or found nothing overrides every stored
        // setting. DeviceInUse and Failed fall through, so a stored deny still outranks them.
        switch (facts.OpenOutcome)
        {
            case MicOpenOutcome.Succeeded:
                return Allowed(MicrophoneAccessEvidence.Verified, "capture device opened");

            case MicOpenOutcome.AccessDenied:
                return Denied(MicrophoneAccessEvidence.Verified,
                    "Windows refused microphone access when Lesskeys tried to open it.",
                    $"open attempt returned E_ACCESSDENIED (0x{facts.OpenHResult:X8})");

            case MicOpenOutcome.NoCaptureDevice:
                return NoDevice(MicrophoneAccessEvidence.Verified,
                    $"open attempt found no capture endpoint (0x{facts.OpenHResult:X8})");
        }

        // Only an explicit true counts; null (policy unread) and false both fall through.
        if (facts.PolicyForcesDeny == true)
            return Denied(MicrophoneAccessEvidence.Reported,
                "Microphone access is turned off by a policy on this PC, so it has to be changed by whoever manages it.",
                "LetAppsAccessMicrophone policy = ForceDeny");

        // The deny checks run from the most specific switch to the global one, so the guidance
        // names the switch the user has to change.
        if (facts.ThisAppConsent == ConsentSetting.Deny)
            return Denied(MicrophoneAccessEvidence.Reported,
                "Microphone access is turned off for Lesskeys. Open Windows privacy settings, turn it back on, then choose Check again.",
                "per-app ConsentStore entry = Deny");

        if (facts.DesktopAppConsent == ConsentSetting.Deny)
            return Denied(MicrophoneAccessEvidence.Reported,
                "\"Let desktop apps access your microphone\" is off in Windows. Open Windows privacy settings, turn it on, then choose Check again.",
                "NonPackaged ConsentStore = Deny");

        if (facts.UserConsent == ConsentSetting.Deny)
            return Denied(MicrophoneAccessEvidence.Reported,
                "\"Microphone access\" is off in Windows. Open Windows privacy settings, turn it on, then choose Check again.",
                "ConsentStore microphone = Deny");

        // AppCapability's own deny outranks "no device".
        if (facts.Capability is CapabilitySignal.Denied or CapabilitySignal.UserPromptRequired)
            return Denied(MicrophoneAccessEvidence.Reported,
                "Windows reports that microphone access is off for Lesskeys. Open Windows privacy settings, turn it on, then choose Check again.",
                $"AppCapability.CheckAccess = {facts.Capability}");

        // Null means the count could not be read and falls through; only a read of 0 means no
        // device.
        if (facts.ActiveCaptureDeviceCount == 0)
            return NoDevice(MicrophoneAccessEvidence.Reported, "0 active capture endpoints");

        // A device that exists and would not open — not an access refusal,
        // which was caught above.
        if (facts.OpenOutcome == MicOpenOutcome.DeviceInUse)
            return new(
                MicrophoneAccessStatus.DeviceUnavailable,
                MicrophoneAccessEvidence.Verified,
                "The microphone is in use",
                "Another app has the microphone open. Close it, then choose Check again.",
                $"open attempt returned AUDCLNT_E_DEVICE_IN_USE (0x{facts.OpenHResult:X8})");

        // Reached only when no deny was found, so the message can say that access is not the
        // problem.
        if (facts.OpenOutcome == MicOpenOutcome.Failed)
            return new(
                MicrophoneAccessStatus.DeviceUnavailable,
                MicrophoneAccessEvidence.Verified,
                "The microphone would not start",
                "Access is not the problem — the device did not open. Another app may be using it, or it may need reconnecting. Then choose Check again.",
                $"open attempt failed with 0x{facts.OpenHResult:X8}");

        // Placed after the device checks, so a device that is missing or would not open still
        // outranks this Allowed.
        if (facts.Capability == CapabilitySignal.Allowed)
            return Allowed(MicrophoneAccessEvidence.Reported, "AppCapability.CheckAccess = Allowed");

        // Absent is not in NotBlocking, so a value that is missing or unrecognised keeps a stored
        // Allow from counting.
        var consentsAllow =
            NotBlocking(facts.UserConsent) &&
            NotBlocking(facts.DesktopAppConsent) &&
            NotBlocking(facts.ThisAppConsent);
        // Some value has to say Allow explicitly; Unreadable everywhere is not enough to claim
        // access.
        var explicitAllow =
            facts.UserConsent == ConsentSetting.Allow ||
            facts.DesktopAppConsent == ConsentSetting.Allow ||
            facts.ThisAppConsent == ConsentSetting.Allow;

        // Reached only when the open gave no answer: a stored Allow counts only
        // when nothing blocks and a capture device is present.
        if (consentsAllow && explicitAllow && facts.ActiveCaptureDeviceCount > 0)
            return Allowed(MicrophoneAccessEvidence.Reported, "ConsentStore reads Allow and a capture device is present");

        // Evidence None: nothing conclusive was read, so the text avoids telling the user that
        // access is off.
        return new(
            MicrophoneAccessStatus.Undetermined,
            MicrophoneAccessEvidence.None,
            "Microphone access could not be checked",
            "This does not mean access is off — Lesskeys could not read the setting on this PC. Try recording anyway, or open Windows privacy settings to see for yourself.",
            Describe(facts));
    }

    /// <summary>
    /// Whether this consent value leaves the microphone unblocked.
    /// </summary>
    private static bool NotBlocking(ConsentSetting setting) =>
        setting is ConsentSetting.Allow or ConsentSetting.Unreadable;

    /// <summary>
    /// The title and body are fixed here; callers supply only the evidence and the diagnostic.
    /// </summary>
    private static MicrophoneAccessResult Allowed(MicrophoneAccessEvidence evidence, string diagnostic) =>
        new(MicrophoneAccessStatus.Allowed, evidence, "Microphone access is on",
            "Lesskeys can record from your microphone.", diagnostic);

    private static MicrophoneAccessResult Denied(MicrophoneAccessEvidence evidence, string guidance, string diagnostic) =>
        new(MicrophoneAccessStatus.Denied, evidence, "Windows is blocking the microphone", guidance, diagnostic);

    private static MicrophoneAccessResult NoDevice(MicrophoneAccessEvidence evidence, string diagnostic) =>
        new(MicrophoneAccessStatus.NoDeviceFound, evidence, "No microphone is connected",
            "Windows is not blocking anything — there is no microphone to record from. Connect one, then choose Check again.", diagnostic);

    /// <summary>
    /// Null values are printed as "unreadable" or "unread" so the diagnostic separates them from a
    /// real 0 or false.
    /// </summary>
    private static string Describe(MicrophoneAccessFacts facts) =>
        $"devices={facts.ActiveCaptureDeviceCount?.ToString() ?? "unreadable"}, " +
        $"user={facts.UserConsent}, desktop={facts.DesktopAppConsent}, app={facts.ThisAppConsent}, " +
        $"policy={facts.PolicyForcesDeny?.ToString() ?? "unread"}, capability={facts.Capability}, " +
        $"open={facts.OpenOutcome}";
}
