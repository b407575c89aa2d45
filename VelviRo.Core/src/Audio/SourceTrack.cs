/*
 * Names the two capture source tracks, microphone and system, as values zero and one.
 */
using NAudio.Wave;
using VelviRo.Core.Platform;

namespace VelviRo.Core.Audio;

public enum SourceTrack
{
    Mic = 0,
    System = 1,
}
