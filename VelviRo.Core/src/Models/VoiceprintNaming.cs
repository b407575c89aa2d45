namespace VelviRo.Core.Models;

/// <summary>How naming a call's speaker settled its voiceprint.</summary>
public enum VoiceprintNaming
{
    /// <summary>The speaker's print was merged into a voiceprint that already had the name.</summary>
    FoldedIntoNamed,
    /// <summary>The speaker was linked to a voiceprint that already had the name.</summary>
    LinkedToNamed,
    /// <summary>The speaker's own print took the name.</summary>
    RenamedInPlace,
    /// <summary>A new voiceprint was made with the name.</summary>
    Minted,
}

/// <summary>Which mark the app itself put on a speaker row, beside any the user set.</summary>
public enum AppRowMark
{
    None,
    /// <summary>Marked as the local user ("me") automatically.</summary>
    AutomaticMe,
    /// <summary>Recognised as the local user by voice.</summary>
    RecognisedLocal,
}

/// <summary>What confirming a recognised speaker as the local user came to.</summary>
public enum RecognisedLocalUserOutcome
{
    Confirmed,
    NotTheLocalUser,
    NoVoiceprint,
    NamedOtherwise,
    Failed,
    AnotherSpeakerConfirmed,
    AlreadyConfirmed,
}
