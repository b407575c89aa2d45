using VelviRo.Core.Diarization;

namespace VelviRo.Core.State;
