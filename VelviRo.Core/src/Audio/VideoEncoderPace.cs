using System.Globalization;

namespace VelviRo.Core.Audio;

/// <summary>
/// How well a screen capture's frame thread keeps up with its frame rate. Time is cut into windows
/// of <see cref="WindowSeconds"/> of frame arrivals; in each, the share of the window the written
/// frames kept the thread busy is measured, and a frame that arrived while the thread was still on
/// the one before it and then lost its slot counts as dropped. A window that is nearly all busy or
/// dropped a frame is behind; the first window of a run of them is reported once.
/// </summary>
public sealed class VideoEncoderPace
{
    /// <summary>The length of one judged window, in seconds of arrival time.</summary>
    public const double WindowSeconds = 5.0;
    /// <summary>The busy share from which a window counts as behind.</summary>
    public const double BehindBusyShare = 0.9;

    private readonly int _fps;
    private double _windowStart = double.NaN;
    private double _busy, _write;
    private int _written, _dropped;
    private bool _lastBehind;
    private long _slotsFirst = -1, _slotsLast = -1, _slotsWritten;

    public VideoEncoderPace(int fps) => _fps = Math.Max(1, fps);

    /// <summary>Frames that arrived late and were then refused their slot.</summary>
    public int FramesDropped { get; private set; }
    /// <summary>The largest busy share of any judged window.</summary>
    public double PeakBusyShare { get; private set; }
    public int WindowsJudged { get; private set; }
    public int WindowsBehind { get; private set; }

    /// <summary>
    /// One frame handed to the thread at <paramref name="arrivedSeconds"/>, at <paramref name="captured"/>
    /// ticks of the video, <paramref name="waited"/> ticks late, and written at <paramref name="pts"/> or
    /// refused (null). Returns the shortfall when this frame closes a window that begins a run behind.
    /// </summary>
    public VideoPaceShortfall? Handed(double arrivedSeconds, long captured, long waited, long? pts)
    {
        VideoPaceShortfall? shortfall = null;
        if (double.IsNaN(_windowStart)) _windowStart = arrivedSeconds;
        else if (arrivedSeconds - _windowStart >= WindowSeconds)
        {
            shortfall = Judge(arrivedSeconds - _windowStart, captured);
            _windowStart = arrivedSeconds;
        }
        if (waited > 0 && pts is null) { _dropped++; FramesDropped++; }
        return shortfall;
    }

    /// <summary>One written frame: its whole cost, its place in the video and its write alone, all in seconds.</summary>
    public void Record(double costSeconds, double timestampSeconds, double writeSeconds)
    {
        _busy += Math.Max(0, costSeconds);
        _write += Math.Max(0, writeSeconds);
        _written++;
        long slot = (long)Math.Floor(timestampSeconds * _fps);
        if (_slotsFirst < 0) _slotsFirst = slot;
        _slotsLast = Math.Max(_slotsLast, slot);
        _slotsWritten++;
    }

    /// <summary>A pause broke the run of frames: the open window is dropped unjudged.</summary>
    public void Interrupt()
    {
        _windowStart = double.NaN;
        _busy = _write = 0;
        _written = _dropped = 0;
    }

    private VideoPaceShortfall? Judge(double seconds, long captured)
    {
        double share = _busy / seconds;
        PeakBusyShare = Math.Max(PeakBusyShare, share);
        WindowsJudged++;
        bool behind = share >= BehindBusyShare || _dropped > 0;
        VideoPaceShortfall? shortfall = null;
        if (behind)
        {
            WindowsBehind++;
            if (!_lastBehind)
                shortfall = new VideoPaceShortfall(captured / (double)TimeSpan.TicksPerSecond, _fps, _dropped,
                    _written == 0 ? 0 : _busy * 1000 / _written, share, _written == 0 ? 0 : _write * 1000 / _written);
        }
        _lastBehind = behind;
        _busy = _write = 0;
        _written = _dropped = 0;
        return shortfall;
    }

    /// <summary>The whole run's verdict for the log.</summary>
    public string Describe() => WindowsJudged == 0
        ? "pace: too short to judge"
        : string.Create(CultureInfo.InvariantCulture,
            $"pace: {WindowsBehind} of {WindowsJudged} windows of {WindowSeconds:F0} s behind {_fps} fps, {FramesDropped} frame(s) dropped");

    /// <summary>How many of the frame-rate slots between the first and last written frame were written.</summary>
    public string DescribeSlots() => _slotsWritten == 0
        ? "slots: no frame written"
        : $"slots: {_slotsWritten} of {_slotsLast - _slotsFirst + 1} at {_fps} fps written (a still screen leaves slots empty)";

    /// <summary>The log line for a shortfall of a <paramref name="width"/>x<paramref name="height"/> capture.</summary>
    public static string LogLine(VideoPaceShortfall late, int width, int height) =>
        string.Create(CultureInfo.InvariantCulture,
            $"video pace: at {late.VideoSeconds:F1} s the {width}x{height} capture fell behind {late.Fps} fps - " +
            $"{late.FramesDropped} frame(s) dropped, a frame took {late.MeanCostMs:F0} ms on average " +
            $"(the writer {late.MeanWriteMs:F0} ms of it), the frame thread {late.BusyShare * 100:F0}% busy");
}
