/*
 * States of a call transcription, from loading models through extraction, diarization stages and
 * transcription to cancelling, completion or error.
 */
using VelviRo.Core.Audio;
using VelviRo.Core.Diarization;
using VelviRo.Core.Models;

namespace VelviRo.Core.Models;

public enum CallTranscriptionState
{
    Idle = 0,
    LoadingModel = 1,
    LoadingModels = 2,
    ExtractingAudio = 3,
    DetectingVoiceActivity = 4,
    IdentifyingSpeakers = 5,
    Transcribing = 6,
    Cancelling = 7,
    Completed = 8,
    Error = 9,
}
