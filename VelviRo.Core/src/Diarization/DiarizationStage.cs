/*
 * Lists four diarization stages, numbered zero to three, running from loading models through
 * clustering.
 */
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using VelviRo.Core.Platform;

namespace VelviRo.Core.Diarization;

public enum DiarizationStage
{
    LoadingModels = 0,
    DetectingVoiceActivity = 1,
    IdentifyingSpeakers = 2,
    Clustering = 3,
}
