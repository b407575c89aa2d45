namespace VelviRo.Core.Audio;

/// <summary>
/// The pixel arrays a screen capture lends its preview subscribers: an array comes back to the pool
/// once every holder it was lent to has given it back, and is then reused for a preview of its size.
/// </summary>
public sealed class VideoPreviewBuffers
{
    private readonly object _gate = new();
    private readonly Dictionary<byte[], int> _holders = new(ReferenceEqualityComparer.Instance);
    private readonly List<byte[]> _free = new();

    /// <summary>How many previews were lent.</summary>
    public int Lends { get; private set; }
    /// <summary>How many arrays were made for them.</summary>
    public int Made { get; private set; }

    /// <summary>A free array of exactly <paramref name="length"/> bytes, or a new one.</summary>
    public byte[] Take(int length)
    {
        lock (_gate)
        {
            int i = _free.FindIndex(a => a.Length == length);
            if (i >= 0)
            {
                var reused = _free[i];
                _free.RemoveAt(i);
                return reused;
            }
            Made++;
            return new byte[length];
        }
    }

    /// <summary>Lends <paramref name="pixels"/> to <paramref name="holders"/> subscribers; with none it is free at once.</summary>
    public void Lend(byte[] pixels, int holders)
    {
        lock (_gate)
        {
            Lends++;
            if (holders > 0) _holders[pixels] = holders;
            else _free.Add(pixels);
        }
    }

    /// <summary>One holder is done with <paramref name="pixels"/>; an array that was not lent is ignored.</summary>
    public void GiveBack(byte[] pixels)
    {
        lock (_gate)
        {
            if (!_holders.TryGetValue(pixels, out int left)) return;
            if (left > 1) { _holders[pixels] = left - 1; return; }
            _holders.Remove(pixels);
            _free.Add(pixels);
        }
    }

    /// <summary>Drops the free arrays; arrays still lent are forgotten and left to their holders.</summary>
    public void Release()
    {
        lock (_gate)
        {
            _free.Clear();
            _holders.Clear();
        }
    }
}
