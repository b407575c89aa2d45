namespace VelviRo.Platform.Windows;

/// <summary>
/// How quickly <see cref="CallAutoDetect"/> believes a call start; see
/// <see cref="CallAutoDetectSensitivityExtensions.StartDebounceSeconds"/>.
/// </summary>
public enum CallAutoDetectSensitivity
{
    Balanced,
    Fast,
    Strict,
}
