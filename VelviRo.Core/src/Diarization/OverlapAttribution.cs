using MathNet.Numerics.LinearAlgebra;

namespace VelviRo.Core.Diarization;
