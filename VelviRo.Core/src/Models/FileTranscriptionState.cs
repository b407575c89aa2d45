/*
 * Steps of a file transcription, ending in either Completed or Error.
 */
namespace VelviRo.Core.Models;

public enum FileTranscriptionState
{
    Idle = 0,
    LoadingModel = 1,
    ExtractingAudio = 2,
    Transcribing = 3,
    Completed = 4,
    Error = 5,
}
