using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using VelviRo.Core.Platform;
using VelviRo.Core.Utilities;

namespace VelviRo.Core.Transcription;
