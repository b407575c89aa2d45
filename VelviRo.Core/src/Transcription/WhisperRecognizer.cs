using VelviRo.Core.Platform;

namespace VelviRo.Core.Transcription;
