/*
 * Origin kinds for a recording: imported, recorded audio, recorded video or transcribed.
 */
namespace VelviRo.Core.Models;

public enum RecordingType
{
    Imported = 0,
    RecordedAudio = 1,
    RecordedVideo = 2,
    Transcribed = 3,
}
