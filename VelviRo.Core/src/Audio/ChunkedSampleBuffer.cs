using System;
using System.Collections.Generic;

namespace VelviRo.Core.Audio;

/// <summary>
/// A growable sample buffer that never reallocates what it already holds.
///
/// <see cref="List{T}"/> doubles when it runs out of capacity, copying everything into a
/// new, ever larger contiguous array. Fixed-size chunks allocate only at the tail as the
/// track extends, so a long recording never asks for one huge contiguous block.
/// </summary>
internal sealed class ChunkedSampleBuffer
{
    /// <summary>262 144 floats per chunk, exactly 1 MB.</summary>
    internal const int ChunkSamples = 1 << 18;

    private readonly List<float[]> _chunks = new();

    public int Count { get; private set; }

    internal int ChunkCount => _chunks.Count;

    public void Append(ReadOnlySpan<float> samples)
    {
        // Checked before any copy, so an oversized append changes nothing rather than
        // half-appending.
        if (samples.Length > int.MaxValue - Count)
            throw new InvalidOperationException(
                "A capture track cannot hold more than int.MaxValue samples.");

        while (!samples.IsEmpty)
        {
            int chunkIndex = Count / ChunkSamples;
            int offset = Count % ChunkSamples;
            // A new chunk is only needed exactly when Count reaches a chunk boundary, since
            // earlier chunks are always full.
            if (chunkIndex == _chunks.Count)
                _chunks.Add(new float[ChunkSamples]);
            // Fills the rest of the current chunk at most; e.g. offset 262 000 and 1 000 samples
            // copies 144 here, 856 into the next chunk.
            int n = Math.Min(ChunkSamples - offset, samples.Length);
            samples[..n].CopyTo(_chunks[chunkIndex].AsSpan(offset, n));
            Count += n;
            samples = samples[n..];
        }
    }

    public void CopyTo(int sourceIndex, float[] destination, int destinationIndex, int count)
    {
        ArgumentNullException.ThrowIfNull(destination);
        // Written as sourceIndex > Count - count so the bounds check cannot overflow for large
        // values.
        if ((uint)sourceIndex > Count || count < 0 || sourceIndex > Count - count)
            throw new ArgumentOutOfRangeException(nameof(sourceIndex),
                $"[{sourceIndex}, +{count}) is outside the {Count} samples held.");
        // The unsigned cast also rejects a negative destinationIndex.
        if ((uint)destinationIndex > destination.Length - count)
            throw new ArgumentOutOfRangeException(nameof(destinationIndex));

        while (count > 0)
        {
            int offset = sourceIndex % ChunkSamples;
            int n = Math.Min(ChunkSamples - offset, count);
            Array.Copy(_chunks[sourceIndex / ChunkSamples], offset,
                destination, destinationIndex, n);
            sourceIndex += n;
            destinationIndex += n;
            count -= n;
        }
    }

    public float[] ToArray()
    {
        var result = new float[Count];
        CopyTo(0, result, 0, Count);
        return result;
    }

    /// <summary>
    /// <see cref="ToArray"/>, which releases each chunk as soon as it has been copied out
    /// and leaves the buffer empty.
    /// </summary>
    public float[] MoveToArray()
    {
        var result = new float[Count];
        for (int copied = 0, c = 0; c < _chunks.Count && copied < Count; c++)
        {
            // The last chunk may be partly filled, so only Count - copied samples are taken from
            // it.
            int n = Math.Min(ChunkSamples, Count - copied);
            Array.Copy(_chunks[c], 0, result, copied, n);
            // Drops the reference at once so the chunk can be collected while later chunks are
            // still being copied.
            _chunks[c] = null!;
            copied += n;
        }
        Clear();
        return result;
    }

    public void Clear()
    {
        _chunks.Clear();
        // Releases the list's backing array as well, not just its entries.
        _chunks.TrimExcess();
        Count = 0;
    }
}
