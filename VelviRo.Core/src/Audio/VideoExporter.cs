/*
 * Video export quality presets, and the choices for how a frame is used.
 */
namespace VelviRo.Core.Audio;

public enum VideoQuality
{
    Low = 0,
    Medium = 1,
    High = 2,
    Original = 3,
}

public enum FrameUse
{
    AsStarted = 0,
    Fit = 1,
    Skip = 2,
}
