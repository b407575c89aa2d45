using VelviRo.Core.Audio;

namespace VelviRo.Core.Audio;

/// <summary>
/// Mixes microphone and system audio at 16 kHz. Pure Core service — no NAudio dependency;
/// upstream platform code pushes mono float samples in batches.
/// </summary>
public sealed class DualStreamRecorder
{
    public const int SampleRate = 16000;

    public int MicSampleCount { get { lock (_lock) return _mic.Count; } }
    public int SystemSampleCount { get { lock (_lock) return _system.Count; } }

    public void AppendMic(ReadOnlySpan<float> samples)
    {
        if (samples.Length == 0) return;
        // One lock guards both lists, so a snapshot never sees one source appended mid-batch.
        lock (_lock)
            for (var i = 0; i < samples.Length; i++) _mic.Add(samples[i]);
    }

    public void AppendSystem(ReadOnlySpan<float> samples)
    {
        if (samples.Length == 0) return;
        lock (_lock)
            for (var i = 0; i < samples.Length; i++) _system.Add(samples[i]);
    }

    /// <summary>Drain both buffers into a Snapshot. Truncates to min(len) for alignment.</summary>
    public Snapshot StopAndSnapshot()
    {
        lock (_lock)
        {
            // Tail samples of the longer source are discarded by the Clear below, not carried into
            // the next snapshot.
            var n = Math.Min(_mic.Count, _system.Count);
            var mic = _mic.GetRange(0, n).ToArray();
            var sys = _system.GetRange(0, n).ToArray();
            var mixed = new float[n];
            for (var i = 0; i < n; i++)
            {
                // Simple soft-clip.
                var sum = mic[i] + sys[i];
                // sum/(1+|sum|) stays strictly inside (-1, 1) but also attenuates quiet sums, e.g.
                // 0.5 becomes 0.333.
                mixed[i] = sum / (1f + Math.Abs(sum));
            }
            _mic.Clear();
            _system.Clear();
            return new Snapshot(MicOnly: mic, SystemOnly: sys, Mixed: mixed);
        }
    }

    /// <summary>
    /// Classify which source dominates over the span of a segment. mic-dominant if
    /// mic RMS is meaningfully higher; else system. Ignores silence.
    /// </summary>
    public static SourceTrack ClassifySegment(
        ReadOnlySpan<float> micSlice,
        ReadOnlySpan<float> systemSlice,
        float micFloor = 0.01f)
    {
        var micRms = AudioGate.Rms(micSlice);
        var sysRms = AudioGate.Rms(systemSlice);
        // Below the floor the mic counts as silent, so silence on both sides classifies as System.
        if (micRms < micFloor) return SourceTrack.System; // truly silent mic → system
        // The mic must be 1.5 times louder to win; e.g. mic 0.03 against system 0.025 is only 1.2
        // times and goes to System.
        return micRms > 1.5f * sysRms ? SourceTrack.Mic : SourceTrack.System;
    }

    private readonly object _lock = new();
    private readonly List<float> _mic = new();
    private readonly List<float> _system = new();

    public readonly record struct Snapshot(float[] MicOnly, float[] SystemOnly, float[] Mixed);
}
