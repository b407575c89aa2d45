using System;

namespace VelviRo.Core.Licensing;

/// <summary>
/// The numbers behind the top bar's free-tier usage chips: dictation time left today,
/// audio and video transcriptions left. Kept pure so the strip and the flow band stay
/// one model and the formatting is testable. For a Pro license the model is invisible.
/// </summary>
public readonly record struct FreeTierChipsModel(
    bool IsVisible,
    DictationValueKind DictationKind,
    int DictationValue,
    int AudioLeft,
    int VideoLeft,
    bool DictationDepleted,
    bool AudioDepleted,
    bool VideoDepleted)
{
    /// <summary>
    /// Summarises the three allowances. Dictation shows in seconds below a minute so a
    /// nearly spent allowance does not read "0m" for the whole minute. A Pro license
    /// yields an invisible model regardless of the inputs passed.
    /// </summary>
    public static FreeTierChipsModel From(
        bool isPro,
        double dictationSecondsLeft,
        int audioLeft,
        int videoLeft)
    {
        // NaN and infinities count as spent, and negatives clamp to zero, so the chip never shows
        // a nonsense value.
        double seconds = double.IsFinite(dictationSecondsLeft)
            ? Math.Max(0, dictationSecondsLeft)
            : 0;
        int audio = Math.Max(0, audioLeft);
        int video = Math.Max(0, videoLeft);

        DictationValueKind kind;
        int value;
        // Spent is chosen here, so the one-second floor below only applies to positive remainders.
        if (seconds <= 0)
        {
            kind = DictationValueKind.Spent;
            value = 0;
        }
        else if (seconds < 60)
        {
            kind = DictationValueKind.Seconds;
            // Truncates, so 59.9 s shows as 59 s and 0.4 s becomes 0 before the floor raises it to
            // 1.
            value = (int)seconds;
        }
        else
        {
            kind = DictationValueKind.Minutes;
            // Whole minutes rounded down: 119 s shows as 1 m, 120 s as 2 m.
            value = (int)(seconds / 60);
        }
        // A sub-second remainder truncates to zero and must not vanish from the pill;
        // showing "1s" is closer to the truth than showing nothing.
        if (kind == DictationValueKind.Seconds && value == 0) value = 1;

        return new FreeTierChipsModel(
            IsVisible: !isPro,
            DictationKind: kind,
            DictationValue: value,
            AudioLeft: audio,
            VideoLeft: video,
            DictationDepleted: seconds <= 0,
            AudioDepleted: audio <= 0,
            VideoDepleted: video <= 0);
    }

    /// <summary>Model for the current license and meter state.</summary>
    public static FreeTierChipsModel Current(LicenseManager license, UsageMeter meter)
    {
        return From(
            isPro: license.IsPro,
            dictationSecondsLeft: meter.DictationSecondsRemainingToday,
            audioLeft: meter.AudioTranscriptionsRemaining,
            videoLeft: meter.VideoTranscriptionsRemaining);
    }

    /// <summary>
    /// Picks where the chips live when the main window is open: the flow band when its
    /// slot is at least as wide as the chips, otherwise the top-bar strip.
    /// </summary>
    public static FreeTierChipsPlacement ChoosePlacement(double roomInBand, double fullWidth) =>
        fullWidth > 0 && fullWidth <= roomInBand
            ? FreeTierChipsPlacement.Band
            : FreeTierChipsPlacement.Strip;

    /// <summary>
    /// Smallest main-window width at which the chips fit inline in the top bar's flow
    /// slot; <paramref name="baseline"/> is the floor. Pure, so the sizing policy is
    /// testable.
    /// </summary>
    public static double DefaultWindowWidth(
        double navWidth,
        double fullRowWidth,
        double captionReserve,
        double helpWidth,
        double captionButtonsWidth,
        double columnGaps,
        double leftPadding,
        double minDragRoom,
        double baseline) =>
        Math.Max(
            baseline,
            Math.Ceiling(leftPadding + navWidth + columnGaps + fullRowWidth
                + captionReserve + helpWidth + captionButtonsWidth + minDragRoom));
}
