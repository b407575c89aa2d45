namespace VelviRo.Core.Models;

/// <summary>
/// One fraction for a whole call transcription: each working state owns a band of it, in the
/// order the whisper-first job runs them, and a phase's own fraction moves within its band.
/// </summary>
public static class UnifiedProgress
{
    private static readonly (CallTranscriptionState State, double From, double To)[] Bands =
    {
        (CallTranscriptionState.LoadingModel, 0.00, 0.05),
        (CallTranscriptionState.LoadingModels, 0.00, 0.05),
        (CallTranscriptionState.ExtractingAudio, 0.05, 0.15),
        (CallTranscriptionState.Transcribing, 0.15, 0.70),
        (CallTranscriptionState.DetectingVoiceActivity, 0.70, 0.80),
        (CallTranscriptionState.IdentifyingSpeakers, 0.80, 1.00),
    };

    /// <summary>
    /// The whole job's fraction, 0 to 1. A phase fraction outside 0..1, or NaN, is clamped first;
    /// Cancelling shows <paramref name="progressAtCancel"/>, Completed is 1 and Idle or Error 0.
    /// </summary>
    public static double Compute(CallTranscriptionState state, double phaseFraction, double progressAtCancel)
    {
        if (state == CallTranscriptionState.Completed) return 1;
        if (state == CallTranscriptionState.Cancelling) return progressAtCancel;
        double f = double.IsNaN(phaseFraction) ? 0 : Math.Clamp(phaseFraction, 0, 1);
        foreach (var (s, from, to) in Bands)
            if (s == state) return from + (to - from) * f;
        return 0;
    }

    /// <summary>The line shown beside the fraction: the stage's own text.</summary>
    public static string Label(CallTranscriptionState state) => RecordCallCard.StageText(state);
}
