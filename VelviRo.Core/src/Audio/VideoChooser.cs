namespace VelviRo.Core.Audio;
