/*
 * Maps each sensitivity to the start-debounce time PollLoopAsync compares against: Fast 0.8 s,
 * Strict 2.5 s, and Balanced or any other value 1.5 s.
 */
namespace VelviRo.Platform.Windows;

public static class CallAutoDetectSensitivityExtensions
{
    /// <summary>
    /// The seconds an allowed process must be seen continuously holding an active capture session before a
    /// call start is believed - being allowed is not enough on its own.
    /// </summary>
    public static double StartDebounceSeconds(this CallAutoDetectSensitivity s) => s switch
    {
        CallAutoDetectSensitivity.Fast   => 0.8,
        CallAutoDetectSensitivity.Strict => 2.5,
        _                                => 1.5,
    };
}
