using System.Runtime.InteropServices;

namespace VelviRo.Core.Audio;

/// <summary>
/// The native buffer holding the last frame a screen capture wrote, shared by the frame thread,
/// which fills it, and the keep-alive timer, which repeats it. One user at a time: TryBegin or
/// TryBeginLast hands it out and End gives it back; Release frees it once no one holds it.
/// </summary>
public sealed unsafe class VideoFrameMemory
{
    private readonly object _gate = new();
    private void* _memory;
    private int _capacity;
    private bool _busy, _released;

    /// <summary>The bytes of the frame held; zero before any.</summary>
    public int Length { get; private set; }

    /// <summary>Hands out room for a new frame of <paramref name="bytes"/>; false while it is in use or released.</summary>
    public bool TryBegin(int bytes, out nint buffer)
    {
        lock (_gate)
        {
            buffer = 0;
            if (_busy || _released || bytes <= 0) return false;
            if (_capacity < bytes)
            {
                _memory = NativeMemory.Realloc(_memory, (nuint)bytes);
                _capacity = bytes;
            }
            _busy = true;
            Length = bytes;
            buffer = (nint)_memory;
            return true;
        }
    }

    /// <summary>Hands out the frame held, to be written again; false while it is in use, empty or released.</summary>
    public bool TryBeginLast(out nint data, out int count)
    {
        lock (_gate)
        {
            data = 0; count = 0;
            if (_busy || _released || Length == 0) return false;
            _busy = true;
            data = (nint)_memory; count = Length;
            return true;
        }
    }

    /// <summary>Gives the memory back after TryBegin or TryBeginLast.</summary>
    public void End()
    {
        lock (_gate)
        {
            _busy = false;
            if (_released) Free();
        }
    }

    /// <summary>Frees the memory now, or at the End of whoever holds it.</summary>
    public void Release()
    {
        lock (_gate)
        {
            _released = true;
            if (!_busy) Free();
        }
    }

    private void Free()
    {
        NativeMemory.Free(_memory);
        _memory = null;
        _capacity = 0;
        Length = 0;
    }
}
