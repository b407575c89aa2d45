/*
 * Captures one monitor through Windows.Graphics.Capture and Direct3D 11, copies each frame to the
 * CPU (straight, area-downscaled or fitted after a size change) and writes it through a throttled
 * Media Foundation sink writer into a temporary, preferably fragmented, MP4. The frame pool thread
 * and a one-second timer both feed that writer under _writerLock, and the timer repeats the last
 * frame while the screen is still. The calls go Start, then optionally Pause/Resume and
 * AppendAudioTail, then Finish or Discard. Finish closes the capture, remuxes the untouched video
 * with AAC-encoded audio into a staging file, verifies and flushes that file and moves it to the
 * output path; Discard deletes the capture file instead.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using SharpGen.Runtime;
using Vortice.Direct3D;
using Vortice.Direct3D11;
using Vortice.DXGI;
using VelviRo.Core.Audio;
using Windows.Foundation;
using Windows.Graphics;
using Windows.Graphics.Capture;
using Windows.Graphics.DirectX;
using Windows.Graphics.DirectX.Direct3D11;
using NAudio.MediaFoundation;
using WinRT;
using MFInterop = NAudio.MediaFoundation.MediaFoundationInterop;

namespace VelviRo.Platform.Windows;

/// <summary>
/// Records a monitor to an MP4 via Windows.Graphics.Capture + Media Foundation. The video is written to a separate
/// capture file first and the recording's audio is merged in at Finish.
///
/// A preview frame at most 448 px wide is published every ~500 ms while recording (PreviewFrameReady):
/// the WGC frame is already on the CPU, so this is a copy of data already there - no encoder involved.
/// </summary>
public sealed class ScreenRecorder : IDisposable
{
    /// <summary>
    /// Passed to MonitorFromWindow so that a window lying off every monitor still resolves to the
    /// closest one rather than to none.
    /// </summary>
    private const uint MONITOR_DEFAULTTONEAREST = 2;
    // The AAC track's sample rate.
    private const int AudioSampleRate = 48_000;
    /// <summary>
    /// 5,000,000 ticks of 100 ns is 500 ms, the smallest gap allowed between two preview frames,
    /// measured on the frames' capture clock.
    /// </summary>
    private const long PreviewGapTicks = 5_000_000L;
    /// <summary>
    /// Upper bound on the preview width. PublishPreview reaches it by skipping whole pixels, so a
    /// 1920-wide frame gives a 384-wide preview rather than exactly 448.
    /// </summary>
    private const int PreviewMaxWidth = 448;

    /// <summary>
    /// Never overwritten: SaveFinal refuses to save when a file already sits here.
    /// </summary>
    private readonly string _outputPath;       // the final MP4
    /// <summary>
    /// The sink writer writes here while recording; SaveFinal deletes it only after the merged file
    /// has been published.
    /// </summary>
    private readonly string _tempPath;         // the video-only capture file, until Finish adds the audio
    private readonly int _targetFps;
    private readonly int _videoBitrate;
    private readonly int _audioBitrate;
    private float[]? _pendingAudio;            // the recording's audio, until Finish merges it in
    /// <summary>
    /// Set together with _pendingAudio under _saveLock, so SaveFinal reads a matching pair.
    /// </summary>
    private AudioPlacement _pendingPlacement;
    /// <summary>
    /// Set under _saveLock by Discard. Once true, Finish skips the save and ReleaseBuffers drops
    /// the pending audio.
    /// </summary>
    private bool _discarded;
    /// <summary>
    /// Guards only the device release in Dispose; CloseCapture and ReleaseBuffers still run on
    /// every Dispose call.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// The DoFinalize error from CloseCapture, kept so that a failed save can mention it.
    /// </summary>
    private string? _captureCloseError;
    /// <summary>
    /// Only grows, and only under _writerLock; SaveFinal compares the merged video's end against
    /// it.
    /// </summary>
    private long _capturedVideoEndTicks;      // where the last video sample ends in the capture file's time

    /// <summary>
    /// Serializes every use of _writer across the frame pool thread, the keep-alive timer and
    /// CloseCapture, together with _finished, _lastVideoTimestamp, _anyVideoWritten and
    /// _capturedVideoEndTicks.
    /// </summary>
    private readonly object _writerLock = new();
    /// <summary>
    /// Guards SaveResult, _discarded and the pending audio, so that Finish and Discard settle the
    /// outcome only once between them.
    /// </summary>
    private readonly object _saveLock = new();
    /// <summary>
    /// Held by OnFrameArrived for the whole frame and by Dispose while it releases the device
    /// objects, so they are never released under a frame that is using them.
    /// </summary>
    private readonly object _frameLock = new();

    private ID3D11Device? _device;
    private ID3D11DeviceContext? _context;
    /// <summary>
    /// CPU-readable copy target for the captured texture; it is recreated whenever the captured
    /// texture's size changes.
    /// </summary>
    private ID3D11Texture2D? _staging;
    /// <summary>
    /// The WinRT IDirect3DDevice wrapping _device, which the frame pool needs; it is held as
    /// IDisposable so that Dispose can release it.
    /// </summary>
    private IDisposable? _winrtDevice;
    private GraphicsCaptureItem? _item;
    private Direct3D11CaptureFramePool? _framePool;
    private GraphicsCaptureSession? _session;
    private IMFSinkWriter? _writer;
    /// <summary>
    /// -1 until CreateCaptureWriter has added the video stream.
    /// </summary>
    private int _videoStream = -1;

    /// <summary>
    /// Worked example: a 2561x1441 monitor becomes 2560x1440 once the low bit of each dimension is
    /// cleared.
    /// </summary>
    private int _srcWidth, _srcHeight;     // the monitor, even-rounded for the encoder
    /// <summary>
    /// With maxOutputHeight 1080 on a 2560x1440 source the scale is 0.75, which gives 1920x1080.
    /// </summary>
    private int _width, _height;           // what the encoder gets, downscaled to maxOutputHeight
    /// <summary>
    /// True only when the constructor chose a smaller output; frames at the starting size then go
    /// through DownscaleInto.
    /// </summary>
    private bool _scaling;
    /// <summary>
    /// Holds the last frame written, at output size. The frame thread fills it between TryBegin and
    /// End, and the keep-alive timer re-sends it between TryBeginLast and End.
    /// </summary>
    private readonly VideoFrameMemory _frameMemory = new();
    // Per-source-column the destination column, per-destination-column how many source columns it covers;
    // _accum is a per-row scratch; _stagingWidth/_stagingHeight are the size the staging texture was created at.
    private int[] _colMap = [], _rowMap = [], _colCount = [];
    private uint[] _accum = [];
    /// <summary>
    /// long.MinValue means no preview has been sent yet, so the first written frame that has a
    /// subscriber always publishes one.
    /// </summary>
    private long _lastPreviewTicks = long.MinValue;    // capture time of the last preview frame
    private readonly VideoPreviewBuffers _previewBuffers = new();
    private SizeInt32 _poolSize;            // the size the capture buffers currently have
    private SizeInt32 _recreateFailedFor;   // a size Direct3D11CaptureFramePool.Recreate has already refused, so a frame of it is not retried
    private int _stagingWidth, _stagingHeight;
    private FitPlan? _fitPlan;              // the source-to-output mapping for the last frame size that needed one

    /// <summary>
    /// -1 means no frame yet; KeepAliveTick and Elapsed both wait until it is set.
    /// </summary>
    private long _baseTimeTicks = -1L;      // the first frame's capture time
    /// <summary>
    /// Worked example: a first frame captured at capture-clock 5,000 that reached this thread at
    /// pause-clock 5,200 gives an offset of -200, and subtracting the offset moves capture times
    /// onto the pause clock.
    /// </summary>
    private long _frameClockOffset;         // capture clock minus pause clock, fixed at the first frame
    /// <summary>
    /// Shared pause state, all on the pause clock: Place maps frame times past the paused spans,
    /// and KeepAliveAt picks the times for repeat frames.
    /// </summary>
    private readonly VideoPauseTimeline _pause = new();
    /// <summary>
    /// Tracks how busy the frame thread is. Watch and Pace feed it, and its figures appear in
    /// CaptureSummary and the pace properties.
    /// </summary>
    private readonly VideoEncoderPace _pace;
    /// <summary>
    /// From a frame's pause-adjusted time and the last written time, decides whether the frame is
    /// written at the target rate and at what time.
    /// </summary>
    private readonly VideoFrameGate _gate;
    /// <summary>
    /// Sums and peaks in Stopwatch ticks behind the FrameCost and WriteWait properties; only
    /// written frames add to them.
    /// </summary>
    private long _frameCostTotal;
    private long _frameCostMax;
    private long _writeWaitMax;
    private long _writeWaitTotal;
    /// <summary>
    /// Pause-clock time at which the previous frame finished being handled. long.MinValue before
    /// any frame means no frame can count as late.
    /// </summary>
    private long _frameDoneAt = long.MinValue;
    /// <summary>
    /// Smallest arrival-minus-capture gap seen so far. long.MaxValue means no frame yet, which
    /// CaptureSummary tests for.
    /// </summary>
    private long _deliveryFloor = long.MaxValue;
    /// <summary>
    /// Compared only when _anyVideoWritten is set, so its starting zero never blocks a first frame
    /// placed at time zero.
    /// </summary>
    private long _lastVideoTimestamp;
    private bool _anyVideoWritten;
    /// <summary>
    /// Set once, by CloseCapture, under _writerLock; after that no sample reaches the writer.
    /// </summary>
    private bool _finished;
    private System.Threading.Timer? _keepAlive;
    /// <summary>
    /// Volatile because the frame pool thread sets these flags and the timer thread reads them
    /// without the lock; KeepAliveTick checks both again under _writerLock.
    /// </summary>
    private volatile bool _realFrameSinceTick;
    private volatile bool _frameInFlight;

    /// <summary>Where the finished video lands. VideoSaved says whether it is there.</summary>
    public string? OutputPath => _outputPath;
    /// <summary>Where the frames are written while recording. After a successful Finish it is gone: the final step
    /// merges it into OutputPath and deletes it. Kept only when the merge failed.</summary>
    public string? TempVideoPath => _tempPath;
    /// <summary>True when the capture file was written as a fragmented MP4, which stays playable if the app dies mid-recording.</summary>
    public bool CrashPlayable { get; private set; }
    /// <summary>The outcome of Finish; null until then.</summary>
    public VideoSaveResult? SaveResult { get; private set; }
    /// <summary>
    /// False before Finish, and false when the save recorded a problem.
    /// </summary>
    public bool VideoSaved => SaveResult is { } result && result.Saved;
    /// <summary>Receives diagnostic lines for the log.</summary>
    public Action<string>? Diagnostic { get; set; }
    /// <summary>
    /// Incremented by RecreatePool for each pool rebuild that succeeded.
    /// </summary>
    public int SizeChanges { get; private set; }
    /// <summary>
    /// Frames that Classify judged would render black; they are dropped.
    /// </summary>
    public int FramesSkippedForSize { get; private set; }
    /// <summary>
    /// CreateCaptureWriter fills these in for the container, codec and encoder that were accepted.
    /// </summary>
    public string ContainerUsed { get; private set; } = "";
    public string CodecUsed { get; private set; } = "";
    public string EncoderUsed { get; private set; } = "unknown";

    public bool IsPaused => _pause.IsPaused;
    /// <summary>
    /// Pause and Resume stamp the same pause clock that OnFrameArrived converts capture times to,
    /// so pauses line up with frames.
    /// </summary>
    public void Pause() => _pause.Pause(PauseClockNow());
    public void Resume() => _pause.Resume(PauseClockNow());
    /// <summary>
    /// Frames that arrived while paused; they are neither written nor counted in FramesWritten.
    /// </summary>
    public int FramesDroppedWhilePaused { get; private set; }
    public TimeSpan PausedTime => TimeSpan.FromTicks(_pause.PausedTicks);

    /// <summary>
    /// Converts a Stopwatch reading with FromStopwatch into the pause timeline's units. Pauses,
    /// arrival times and the time a frame finished are all measured on this clock.
    /// </summary>
    private static long PauseClockNow() => VideoPauseTimeline.FromStopwatch(Stopwatch.GetTimestamp(), Stopwatch.Frequency);

    public string? DroppedFramesNote => null;
    /// <summary>Frames the pace tracker counted as dropped.</summary>
    public int FramesDroppedBehind => _pace.FramesDropped;
    /// <summary>Mean time from a frame's arrival to its write finishing, in ms.</summary>
    public double FrameCostMeanMs =>
        FramesWritten == 0 ? 0.0 : _frameCostTotal * 1000.0 / Stopwatch.Frequency / FramesWritten;
    /// <summary>Slowest a frame took from its arrival to being written, in ms.</summary>
    public double FrameCostMaxMs => _frameCostMax * 1000.0 / Stopwatch.Frequency;
    /// <summary>Longest time a frame spent on the writer alone, in ms.</summary>
    public double WriteWaitMaxMs => _writeWaitMax * 1000.0 / Stopwatch.Frequency;
    /// <summary>Mean time a frame spent on the writer alone, in ms.</summary>
    public double WriteWaitMeanMs =>
        FramesWritten == 0 ? 0.0 : _writeWaitTotal * 1000.0 / Stopwatch.Frequency / FramesWritten;
    /// <summary>Largest share of a window the frame thread was busy. Near 1 means the machine cannot keep up with
    /// the frame rate it was set to.</summary>
    public double PacePeakBusyShare => _pace.PeakBusyShare;
    // The whole-run pace verdict's inputs: how many windows were judged and how many started behind.
    public int PaceWindowsJudged => _pace.WindowsJudged;
    public int PaceWindowsBehind => _pace.WindowsBehind;
    /// <summary>How many of the video frames were inserted during a stall rather than captured: a static
    /// screen stops sending frames, and WGC only reports when the picture changes.</summary>
    public long KeepAliveFramesWritten { get; private set; }
    /// <summary>
    /// Counts only real frames that reached the writer; repeats written by the keep-alive timer are
    /// counted in KeepAliveFramesWritten.
    /// </summary>
    public int FramesWritten { get; private set; }
    /// <summary>
    /// Counts every frame the pool handed over, including frames dropped while paused, by the gate
    /// or for their size.
    /// </summary>
    public int FramesArrived { get; private set; }
    /// <summary>The first error the frame thread met.</summary>
    public string? FirstFrameError { get; private set; }
    /// <summary>How long the capture had run: the timeline position of the last video sample written; zero before
    /// any frame arrived.</summary>
    public TimeSpan Elapsed => _baseTimeTicks >= 0 ? TimeSpan.FromTicks(Math.Max(0L, _lastVideoTimestamp)) : TimeSpan.Zero;
    /// <summary>The Stopwatch reading taken when the first frame arrived: zero before any frame arrived.</summary>
    public long FirstFrameStopwatchTicks { get; private set; }

    /// <summary>Where audio that started at the given Stopwatch reading belongs in the video.</summary>
    public TimeSpan AudioStartOffset(long audioStartStopwatchTicks) =>
        AudioVideoSync.AudioStartOffset(audioStartStopwatchTicks, FirstFrameStopwatchTicks, Stopwatch.Frequency);

    /// <summary>How far the audio was moved within the file (zero until AppendAudioTail placed it).</summary>
    public TimeSpan AudioStartOffsetApplied { get; private set; }
    /// <summary>Whether the audio's offset was thrown away as not sane (AudioVideoSync.Place says which).</summary>
    public bool AudioStartOffsetRejected { get; private set; }
    /// <summary>How many audio samples are left out by the placement.</summary>
    public int AudioSamplesLeftOut { get; private set; }

    /// <summary>Fires with a preview frame at most 448 px wide every ~500 ms while recording, from the frame pool thread.
    /// The array is taken from a pool; hand it back with ReturnPreviewPixels.</summary>
    public event Action<byte[], int, int>? PreviewFrameReady;

    /// <summary>Returns a pixel array from PreviewFrameReady to the pool.</summary>
    public void ReturnPreviewPixels(byte[] pixels) => _previewBuffers.GiveBack(pixels);

    /// <summary>
    /// The bitrate the video is given: the preset, raised to 0.09 bits per pixel per frame (clamped to
    /// 400 kb/s-40 Mb/s) when that is more.
    /// </summary>
    public static int ComputeVideoBitrate(int width, int height, int fps, int presetBitrate) =>
        Math.Max(presetBitrate, (int)Math.Clamp((double)width * height * fps * 0.09, 400_000, 40_000_000));

    /// <summary>
    /// Sets up everything except the capture itself: the D3D device, its WinRT wrapper, the capture
    /// item for the monitor, the output size and the capture writer. Start then begins capturing. A
    /// targetFps of 120 becomes 60, and 0 becomes 5.
    /// </summary>
    public ScreenRecorder(string outputMp4Path, IntPtr monitor, int targetFps, int videoBitrate, int? maxOutputHeight = null, int audioBitrate = 96_000)
    {
        _outputPath = outputMp4Path;
        _tempPath = VideoRemux.TempPathFor(outputMp4Path);
        _targetFps = Math.Clamp(targetFps, 5, 60);
        _videoBitrate = videoBitrate;
        _audioBitrate = audioBitrate;
        // The gate, the encoder types and every sample duration all use the clamped rate.
        _gate = new VideoFrameGate(_targetFps);
        // Media Foundation must be started before CreateCaptureWriter makes its first Media
        // Foundation call.
        MediaFoundationApi.Startup();

        // BGRA support matches the B8G8R8A8 format the frame pool is created with.
        var feature = DeviceCreationFlags.BgraSupport;
        // A hardware device is tried first. If that fails the WARP software rasterizer is used,
        // and only a WARP failure throws.
        var result = D3D11.D3D11CreateDevice(null, Vortice.Direct3D.DriverType.Hardware, feature, null, out _device, out _context);
        if (result.Failure || _device is null)
        {
            result = D3D11.D3D11CreateDevice(null, Vortice.Direct3D.DriverType.Warp, feature, null, out _device, out _context);
            result.CheckError();
        }

        // WGC takes a WinRT IDirect3DDevice, so the DXGI side of the D3D11 device is wrapped. The
        // raw pointer's reference is released once the wrapper exists.
        using (var dxgi = _device!.QueryInterface<IDXGIDevice>())
        {
            CreateDirect3D11DeviceFromDXGIDevice(dxgi.NativePointer, out var winrtDevicePtr).CheckError();
            try { _winrtDevice = WinRT.MarshalInspectable<IDirect3DDevice>.FromAbi(winrtDevicePtr); }
            finally { Marshal.Release(winrtDevicePtr); }
        }

        // The capture item for the monitor handle is made through the interop interface; the raw
        // item pointer is released once the managed item wraps it.
        var interop = GraphicsCaptureItem.As<IGraphicsCaptureItemInterop>();
        var itemGuid = new Guid("79C3F95B-31F7-4EC2-A464-632EF5D30760");
        var itemPtr = interop.CreateForMonitor(monitor, ref itemGuid);
        try { _item = GraphicsCaptureItem.FromAbi(itemPtr); }
        finally { Marshal.Release(itemPtr); }

        // Both sizes are rounded down to even numbers for the encoder; for example 1367x769
        // becomes 1366x768.
        _srcWidth = _item.Size.Width & ~1; _srcHeight = _item.Size.Height & ~1;
        // The output is downscaled only when a positive maxOutputHeight is below the source
        // height. Both results are forced even and to at least 2, so 2560x1440 with 1080 gives
        // round(1920) = 1920 wide and 1080 high.
        if (maxOutputHeight is { } maxH && maxH > 0 && maxH < _srcHeight)
        {
            double scale = (double)maxH / _srcHeight;
            _width = Math.Max(2, (int)Math.Round(_srcWidth * scale) & ~1);
            _height = Math.Max(2, maxH & ~1);
            _scaling = true;
            BuildScaleMaps();
        }
        else { _width = _srcWidth; _height = _srcHeight; }
        // The bitrate is raised for the output size and rate, not for the monitor's size.
        _videoBitrate = ComputeVideoBitrate(_width, _height, _targetFps, _videoBitrate);
        _pace = new VideoEncoderPace(_targetFps);
        // Throws when no container and codec pair is accepted, so a recorder that was constructed
        // always has a writer; the device objects made above are released before the throw.
        try { CreateCaptureWriter(); }
        catch { Dispose(); throw; }
    }

    /// <summary>
    /// Precomputes nearest-lower mappings for the area downscale. With 2560 source and 1920 output
    /// columns, column i goes to i*1920/2560: columns 0 and 1 land on 0 (count 2), column 2 on 1,
    /// column 3 on 2. Rows are mapped the same way. Neither map ever decreases, so DownscaleInto
    /// can flush an output row as soon as the mapped row changes.
    /// </summary>
    private void BuildScaleMaps()
    {
        _colMap = new int[_srcWidth]; _colCount = new int[_width];
        for (int i = 0; i < _srcWidth; i++)
        {
            int d = Math.Min(_width - 1, i * _width / _srcWidth); _colMap[i] = d; _colCount[d]++;
        }
        _rowMap = new int[_srcHeight];
        for (int y = 0; y < _srcHeight; y++) _rowMap[y] = Math.Min(_height - 1, y * _height / _srcHeight);
        // Four uints per output column for one output row: the B, G and R sums, plus a fourth slot
        // that is only ever cleared.
        _accum = new uint[_width * 4];
    }

    /// <summary>Tries the crash-safe fragmented MP4 first, and within it the video as H.264, then H.265 - a machine with no
    /// H.264 MFT may still encode H.265. If the container is refused, a plain MP4 is tried: that recording is not
    /// crash-safe, but it is still readable.</summary>
    private void CreateCaptureWriter()
    {
        // Attempts run in this order: fragmented MP4 with H.264, then with HEVC, then plain MP4
        // with H.264, then with HEVC. The first pair that gets through BeginWriting is kept, and
        // last is cleared so the outer loop returns.
        Exception? last = null;
        // Each refused attempt is recorded with its exception type and HRESULT, and the list is
        // later appended to EncoderUsed.
        var refused = new List<string>();
        foreach (var (container, containerType) in new (Guid Container, string Type)[]
        {
            (MFTranscodeContainerType_FMPEG4, "fragmented MP4"),
            (MFTranscodeContainerType_MPEG4, "MP4"),
        })
        {
            foreach (var (name, subtype) in new (string Name, Guid Subtype)[] { ("H264", MFVideoFormat_H264), ("HEVC", MFVideoFormat_HEVC) })
            {
                IMFSinkWriter? w = null;
                try
                {
                    // Throttling stays on for the live capture, so WriteSample can wait for the
                    // encoder instead of queuing samples without bound.
                    w = CreateWriter(_tempPath, container, throttled: true);

                    // Output type: the codec at the computed bitrate; the size packed with width
                    // in the high 32 bits and height in the low 32 (for example 1920<<32 | 1080);
                    // a frame rate of fps/1; square pixels.
                    MFCreateMediaType(out var mtOut);
                    mtOut.SetGUID(MF_MT_MAJOR_TYPE, MFMediaType_Video);
                    mtOut.SetGUID(MF_MT_SUBTYPE, subtype);
                    mtOut.SetUINT32(MF_MT_AVG_BITRATE, _videoBitrate);
                    mtOut.SetUINT64(MF_MT_FRAME_SIZE, ((long)_width << 32) | (uint)_height);
                    mtOut.SetUINT64(MF_MT_FRAME_RATE, ((long)_targetFps << 32) | 1);
                    mtOut.SetUINT64(MF_MT_PIXEL_ASPECT_RATIO, (1L << 32) | 1);
                    mtOut.SetUINT32(MF_MT_INTERLACE_MODE, 2);
                    w.AddStream(mtOut, out int stream);

                    // Input type: uncompressed 32-bit RGB at the same size, with a stride of
                    // width*4 (7680 bytes for 1920 wide), matching the packed rows OnFrameArrived
                    // writes.
                    MFCreateMediaType(out var mtIn);
                    mtIn.SetGUID(MF_MT_MAJOR_TYPE, MFMediaType_Video);
                    mtIn.SetGUID(MF_MT_SUBTYPE, MFVideoFormat_RGB32);
                    mtIn.SetUINT64(MF_MT_FRAME_SIZE, ((long)_width << 32) | (uint)_height);
                    mtIn.SetUINT64(MF_MT_FRAME_RATE, ((long)_targetFps << 32) | 1);
                    mtIn.SetUINT64(MF_MT_PIXEL_ASPECT_RATIO, (1L << 32) | 1);
                    mtIn.SetUINT32(MF_MT_INTERLACE_MODE, 2);
                    mtIn.SetUINT32(MF_MT_DEFAULT_STRIDE, _width * 4);
                    w.SetInputMediaType(stream, mtIn, null);

                    // Any exception before this point or during it goes to the catch, which
                    // releases the half-made writer and deletes any file it created.
                    w.BeginWriting();
                    _writer = w; _videoStream = stream; CodecUsed = name; ContainerUsed = containerType;
                    // Whether the container is fragmented decides whether this file plays if the process dies.
                    CrashPlayable = container == MFTranscodeContainerType_FMPEG4;
                    // DescribeEncoder never throws; it folds its own failures into the text it
                    // returns.
                    EncoderUsed = DescribeEncoder(w, stream, name, refused);
                    last = null;
                    break;
                }
                catch (Exception e)
                {
                    last = e;
                    refused.Add($"{name} in {containerType}: {e.GetType().Name} 0x{e.HResult:X8}");
                    if (w is not null) { try { Marshal.ReleaseComObject(w); } catch { } }
                    // Removes any file a failed attempt left behind, so the next attempt starts on
                    // a fresh path.
                    DeleteUnstartedTemp();
                }
            }
            if (last is null) return;
        }
        // Reached only when all four attempts failed; the last exception is attached.
        throw new InvalidOperationException("No usable video encoder (tried H.264 and HEVC).", last);
    }

    /// <summary>
    /// Names the video encoder transform the writer actually loaded for the stream, and whether it is hardware or software,
    /// with the attempts refused before it.
    /// </summary>
    private static string DescribeEncoder(IMFSinkWriter writer, int stream, string codec, List<string> refused)
    {
        // The refused attempts are appended to every string returned below, whatever the outcome.
        string why = refused.Count == 0 ? "" : "; tried first and refused: " + string.Join("; ", refused);
        try
        {
            // Without IMFSinkWriterEx there is no way to say which transform took the type.
            if (writer is not IMFSinkWriterExProbe ex) return "unknown (the sink writer has no IMFSinkWriterEx)" + why;
            // Walks the stream's transform chain by index, at most 8 entries, until
            // GetTransformForStream fails or returns nothing. Each transform object is released in
            // the finally, including those skipped by continue.
            for (int i = 0; i < 8; i++)
            {
                // Only a transform in the video encoder category is the encoder; its attributes name it and say
                // whether it is a hardware one.
                if (ex.GetTransformForStream(stream, i, out var transformCategory, out var transformObj) < 0 || transformObj is null) break;
                try
                {
                    if (transformCategory != MFT_CATEGORY_VIDEO_ENCODER) continue;
                    if (transformObj is not IMFTransformProbe t || t.GetAttributes(out nint attrsPtr) < 0 || attrsPtr == IntPtr.Zero)
                        return codec + " encoder (its attributes are not readable)" + why;
                    try
                    {
                        // The attribute store is wrapped as a managed object; the raw pointer from
                        // GetAttributes keeps its own reference, which the finally releases.
                        var attrs = (IMFAttributesProbe)Marshal.GetObjectForIUnknown(attrsPtr);
                        string name = ReadString(attrs, MFT_FRIENDLY_NAME_Attribute) ?? "unnamed " + codec + " encoder";
                        // Only hardware transforms carry a hardware URL attribute, so whether it
                        // is present decides the wording.
                        string? hw = ReadString(attrs, MFT_ENUM_HARDWARE_URL_Attribute);
                        string path = hw is not null
                            ? "hardware (" + hw + "): hardware transforms are on and the GPU driver offered one that took " + codec
                            : "software: hardware transforms are on, but no hardware " + codec + " encoder took the type, so Media Foundation fell back to the software MFT";
                        try { Marshal.ReleaseComObject(attrs); } catch { }
                        return name + ", " + path + why;
                    }
                    finally { Marshal.Release(attrsPtr); }
                }
                finally { try { Marshal.ReleaseComObject(transformObj); } catch { } }
            }
            return "unknown (no video encoder transform on the stream)" + why;
        }
        catch (Exception e) { return "unknown (" + e.GetType().Name + ": " + e.Message + ")" + why; }
    }

    private static string? ReadString(IMFAttributesProbe attrs, Guid key)
    {
        Guid k = key;
        // A failing HRESULT or a null pointer gives null. Media Foundation allocates the string
        // with CoTaskMemAlloc, which is why it is freed with FreeCoTaskMem.
        if (attrs.GetAllocatedString(ref k, out nint ptr, out _) < 0 || ptr == IntPtr.Zero) return null;
        try { return Marshal.PtrToStringUni(ptr); }
        finally { Marshal.FreeCoTaskMem(ptr); }
    }

    /// <summary>A sink writer on the file with hardware transforms enabled; throttling is turned off when not asked
    /// for, and the container type is set when given.</summary>
    private static IMFSinkWriter CreateWriter(string path, Guid? container, bool throttled)
    {
        // Room for three attributes, the most this method sets.
        MFCreateAttributes(out var attrs, 3);
        // Hardware transforms (GPU H.264/HEVC encoders) are used if present; software encoders still work.
        attrs.SetUINT32(MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS, 1);
        // Only RemuxCapture passes false, turning throttling off for its copy from one file to
        // another.
        if (!throttled) attrs.SetUINT32(MF_SINK_WRITER_DISABLE_THROTTLING, 1);
        // RemuxCapture passes no container, and then the sink writer picks one from the output
        // file name.
        if (container is { } c) attrs.SetGUID(MF_TRANSCODE_CONTAINERTYPE, c);
        MFInterop.MFCreateSinkWriterFromURL(path, null, attrs, out var w);
        return w;
    }

    /// <summary>Adds an AAC audio stream fed 16-bit mono PCM at AudioSampleRate; returns its index.</summary>
    private static int AddAudioStream(IMFSinkWriter writer, int audioBitrate)
    {
        // The stream is added with the AAC type, which is what the file stores. Its average bytes
        // per second comes from the bitrate: 96,000 bits gives 12,000 bytes.
        MFCreateMediaType(out var aacType);
        aacType.SetGUID(MF_MT_MAJOR_TYPE, MFMediaType_Audio);
        aacType.SetGUID(MF_MT_SUBTYPE, MFAudioFormat_AAC);
        aacType.SetUINT32(MF_MT_AUDIO_SAMPLES_PER_SECOND, AudioSampleRate);
        aacType.SetUINT32(MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
        aacType.SetUINT32(MF_MT_AUDIO_NUM_CHANNELS, 1);
        aacType.SetUINT32(MF_MT_AUDIO_AVG_BYTES_PER_SECOND, audioBitrate / 8);
        writer.AddStream(aacType, out int stream);

        // The writer is then fed PCM and encodes it. 48,000 samples of 2 bytes make the 96,000
        // bytes per second, and a block of one 16-bit mono sample is 2 bytes.
        MFCreateMediaType(out var pcm);
        pcm.SetGUID(MF_MT_MAJOR_TYPE, MFMediaType_Audio);
        pcm.SetGUID(MF_MT_SUBTYPE, MFAudioFormat_PCM);
        pcm.SetUINT32(MF_MT_AUDIO_SAMPLES_PER_SECOND, AudioSampleRate);
        pcm.SetUINT32(MF_MT_AUDIO_BITS_PER_SAMPLE, 16);
        pcm.SetUINT32(MF_MT_AUDIO_NUM_CHANNELS, 1);
        pcm.SetUINT32(MF_MT_AUDIO_BLOCK_ALIGNMENT, 2);
        pcm.SetUINT32(MF_MT_AUDIO_AVG_BYTES_PER_SECOND, 96_000);
        writer.SetInputMediaType(stream, pcm, null);
        return stream;
    }

    /// <summary>Removes the capture file after a writer that never wrote, so a failed attempt leaves nothing behind.</summary>
    private void DeleteUnstartedTemp()
    {
        // Any failure is swallowed; the next attempt writes to the same path.
        try { if (File.Exists(_tempPath)) File.Delete(_tempPath); } catch { }
    }

    /// <summary>Creates the WGC frame pool, subscribes the arrival handler and starts capturing.</summary>
    public void Start()
    {
        // Reads the device and item the constructor made; a second call would create a second pool
        // and timer.
        var device = (IDirect3DDevice)_winrtDevice!;
        _poolSize = _item!.Size;
        // Two buffers at the item's current size. The pool is free-threaded, so FrameArrived fires
        // on a worker thread and OnFrameArrived can run at the same time as the keep-alive timer.
        _framePool = Direct3D11CaptureFramePool.CreateFreeThreaded(device, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, _poolSize);
        _framePool.FrameArrived += OnFrameArrived;
        _session = _framePool.CreateCaptureSession(_item!);
        // Each property is set inside its own try, so a system that refuses the property does not
        // stop the capture.
        try { _session.IsCursorCaptureEnabled = true; } catch { }
        try { _session.IsBorderRequired = false; } catch { }
        _session.StartCapture();
        // 1 s heartbeat: when the screen stops changing WGC sends no frames, so the video writer is fed the last
        // frame again. First fires after 1 s.
        _keepAlive = new Timer(_ => KeepAliveTick(), null, 1000, 1000);
        Report($"capturing {_width}x{_height} {CodecUsed} at {_targetFps} fps into {Path.GetFileName(_tempPath)} " +
            $"({ContainerUsed}, video only); the audio is merged in at Stop");
        Report("video encoder: " + EncoderUsed);
    }

    /// <summary>One heartbeat: while no frame arrived this second the writer is fed the last one again.</summary>
    private void KeepAliveTick()
    {
        // Cheap exits first, without the lock: after Finish, while paused, while a real frame is
        // being handled, before the first frame, and while no frame is held.
        try
        {
            if (_finished) return;
            if (_pause.IsPaused) return;
            if (_frameInFlight) return;
            // A real frame since the previous tick clears the flag and writes nothing, so a repeat
            // goes out only after a whole tick passes without a frame. With 1 s ticks, a still
            // screen gets its first repeat 1 to 2 s after its last change.
            if (_realFrameSinceTick) { _realFrameSinceTick = false; return; }
            if (_baseTimeTicks < 0 || _frameMemory.Length == 0) return;
            // The same conditions are checked again under the lock, because the frame thread may
            // have started a frame in the meantime.
            lock (_writerLock)
            {
                if (_finished || _writer is null) return;
                if (_realFrameSinceTick || _frameInFlight) return;
                // KeepAliveAt returns the time for the repeat, from the last written time and a 1
                // s step of 10,000,000 ticks, or null when none is due. The base is the first
                // frame's time on the pause clock.
                long? at = _pause.KeepAliveAt(_lastVideoTimestamp, TimeSpan.TicksPerSecond, PauseClockNow(), _baseTimeTicks - _frameClockOffset);
                if (at is not { } stamp) return;
                // One frame's length; at 30 fps that is 333,333 ticks, about 33 ms.
                long duration = TimeSpan.TicksPerSecond / _targetFps;
                if (!_frameMemory.TryBeginLast(out nint data, out int count)) return;
                bool written;
                // WriteBufferSample refuses a time that is not ahead of the last one written,
                // leaving written false.
                try { WriteBufferSample(_videoStream, data, count, stamp, duration, out written); }
                finally { _frameMemory.End(); }
                if (written) KeepAliveFramesWritten++;
            }
        }
        catch (Exception e) { FirstFrameError ??= e.Message; }
    }

    /// <summary>
    /// Places each captured frame on the recording's timeline, copies it to the CPU at the output size, writes it
    /// and publishes the preview.
    /// </summary>
    private void OnFrameArrived(Direct3D11CaptureFramePool sender, object args)
    {
        lock (_frameLock)
        try
        {
            // The frame is disposed when the handler ends, which returns its buffer to the
            // two-buffer pool. A frame that arrives after Finish is taken and dropped.
            using var frame = sender.TryGetNextFrame();
            if (frame is null || _finished) return;
            // Arrival time in Stopwatch ticks, the start of this frame's cost.
            long started = Stopwatch.GetTimestamp();
            FramesArrived++;
            // Set before any work, so the timer writes no repeat while this frame is being
            // handled; the finally clears it.
            _frameInFlight = true;
            _realFrameSinceTick = true;
            long timestamp = frame.SystemRelativeTime.Ticks;
            // First frame only: fixes the base time, the Stopwatch reading used for audio sync,
            // and the offset between the capture clock and the pause clock.
            if (_baseTimeTicks < 0)
            {
                _baseTimeTicks = timestamp;
                FirstFrameStopwatchTicks = Stopwatch.GetTimestamp();
                _frameClockOffset = timestamp - VideoPauseTimeline.FromStopwatch(FirstFrameStopwatchTicks, Stopwatch.Frequency);
            }
            var size = frame.ContentSize;
            // A changed content size rebuilds the pool. This frame is still processed, sized by
            // its own texture below.
            if (size.Width != _poolSize.Width || size.Height != _poolSize.Height) RecreatePool(sender, size);

            // Place gives the frame's time on the output timeline with paused spans taken out, or
            // null while paused.
            long? placed = _pause.Place(timestamp - _frameClockOffset, _baseTimeTicks - _frameClockOffset);
            if (placed is not { } presented)
            {
                FramesDroppedWhilePaused++;
                // Tells the pace tracker that the run of frames was broken by the pause.
                _pace.Interrupt();
                return;
            }
            long lastTimestamp;
            // The last written time is read under the lock; long.MinValue stands for nothing
            // written yet.
            lock (_writerLock) { if (_finished) return; lastTimestamp = _anyVideoWritten ? _lastVideoTimestamp : long.MinValue; }
            // How long after its capture the frame reached this thread, against the soonest any frame did.
            long arrived = VideoPauseTimeline.FromStopwatch(started, Stopwatch.Frequency);
            // Mixes the two clocks on purpose: the floor is the smallest arrival-minus-capture gap
            // seen so far, so due is the soonest this frame could have arrived.
            _deliveryFloor = Math.Min(_deliveryFloor, arrived - timestamp);
            long due = timestamp + _deliveryFloor;
            // A frame counts as late only when the previous frame was still being handled at its
            // due time. Worked example: with a 2 ms floor, a frame captured at t, and the previous
            // frame done at t+10 ms, arrival at t+12 ms gives 10 ms late.
            long late = due < _frameDoneAt ? Math.Max(0L, arrived - due) : 0L;
            // The gate returns the presentation time to write the frame at, or null to drop it to
            // hold the rate.
            long? playAt = _gate.Take(presented, lastTimestamp);
            // Every frame that got this far is reported to the pace tracker, including frames the
            // gate dropped.
            Watch(started, presented, late, playAt);
            if (playAt is not { } pts) return;
            // The WinRT surface is reached as a D3D11 texture through
            // IDirect3DDxgiInterfaceAccess.
            var access = CastExtensions.As<IDirect3DDxgiInterfaceAccess>(frame.Surface);
            var id3d11texIid = new Guid("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
            using var textured = new ID3D11Texture2D(access.GetInterface(ref id3d11texIid));
            var desc = textured.Description;
            // sw and sh are the texture's actual size, which can differ from the content size.
            int sw = (int)desc.Width, sh = (int)desc.Height;
            int liveW = size.Width, liveH = size.Height;
            // A size the pool could not be recreated for: use only what the texture actually holds.
            if (size.Width == _recreateFailedFor.Width && size.Height == _recreateFailedFor.Height)
            {
                liveW = Math.Min(liveW, sw); liveH = Math.Min(liveH, sh);
            }
            // Classify compares the live content size and the texture size with the starting size,
            // then picks a copy path or reports that the frame would render black.
            var use = VideoFrameFit.Classify(liveW, liveH, sw, sh, _srcWidth, _srcHeight);
            if (use == FrameUse.Skip) { FramesSkippedForSize++; return; }

            // The staging texture follows the captured texture's size. It is copied from the
            // captured texture's description but made CPU-readable and given no bind flags.
            if (_staging is null || _stagingWidth != sw || _stagingHeight != sh)
            {
                _staging?.Dispose(); _staging = null;
                _staging = _device!.CreateTexture2D(desc with
                {
                    Usage = ResourceUsage.Staging, BindFlags = 0,
                    CPUAccessFlags = CpuAccessFlags.Read, MiscFlags = 0
                });
                _stagingWidth = sw; _stagingHeight = sh;
            }
            // CopyResource needs identical sizes, which the block above guarantees.
            _context!.CopyResource(_staging!, textured);
            // Bytes in one output frame; 1920x1080 gives 8,294,400.
            int bytes = _width * 4 * _height;
            // TryBegin hands out the frame memory, and a false result skips the frame. The End in
            // the finally closes every Begin that succeeded.
            if (!_frameMemory.TryBegin(bytes, out nint buffer)) return;
            try
            {
                // The mapped rows are RowPitch bytes apart, which can be wider than the picture.
                var mapped = _context.Map(_staging!, 0, MapMode.Read);
                try
                {
                    unsafe
                    {
                        byte* src = (byte*)mapped.DataPointer;
                        byte* dst = (byte*)buffer;
                        // A frame whose size differs from the starting size is fitted into the
                        // output; the plan is cached for each live size.
                        if (use == FrameUse.Fit)
                        {
                            if (_fitPlan is null || !_fitPlan.IsFor(liveW, liveH)) _fitPlan = FitPlan.For(liveW, liveH, _width, _height);
                            VideoFrameFit.Render(src, (int)mapped.RowPitch, _fitPlan, dst);
                        }
                        else if (_scaling)
                        {
                            // Frames at the starting size go through the area downscale when the
                            // output is smaller.
                            DownscaleInto(src, (int)mapped.RowPitch, dst);
                        }
                        else
                        {
                            // Otherwise rows are copied one at a time, because RowPitch can exceed
                            // width*4 while the output rows are packed.
                            for (int y = 0; y < _height; y++)
                                Buffer.MemoryCopy(src + y * mapped.RowPitch, dst + (long)y * _width * 4, _width * 4, _width * 4);
                        }
                    }
                }
                finally { _context.Unmap(_staging!, 0); }

                long duration = TimeSpan.TicksPerSecond / _targetFps;
                // The write's own cost is measured from this reading to the end of Pace.
                long waitEnded = Stopwatch.GetTimestamp();
                WriteBufferSample(_videoStream, buffer, bytes, pts, duration, out bool written);
                // A refused write (after Finish, or at a time not ahead of the last) skips the
                // counters and the preview.
                if (!written) return;
                FramesWritten++;
                Pace(started, waitEnded, pts);
                // The preview reads the frame memory, so it must run before End releases it.
                PublishPreview(timestamp, buffer);
            }
            finally
            {
                _frameMemory.End();
            }
        }
        catch (Exception e) { FirstFrameError ??= e.Message; }
        finally
        {
            // Set on every exit, early returns included, so the next frame's lateness uses the
            // time this one finished.
            _frameDoneAt = PauseClockNow();
            _frameInFlight = false;
        }
    }

    /// <summary>Hands one frame's timing to the pace tracker and logs the shortfall it reports, if any.</summary>
    private void Watch(long taken, long captured, long waited, long? pts)
    {
        // The arrival time is passed in as seconds; Handed returns a shortfall only when the
        // tracker has one to report.
        if (_pace.Handed(taken / (double)Stopwatch.Frequency, captured, waited, pts) is { } late)
            Report(VideoEncoderPace.LogLine(late, _width, _height));
    }

    /// <summary>
    /// Records one written frame's cost for the frame-pacing counters: from its arrival to the write finishing, and
    /// the write alone.
    /// </summary>
    private void Pace(long taken, long writing, long timestamp)
    {
        // cost runs from arrival to the end of the write, and now minus writing is the write
        // alone. Worked example: at a Frequency of 10,000,000, a 300,000,000-tick total over 1000
        // frames reads as a 30 ms mean.
        long now = Stopwatch.GetTimestamp();
        long cost = now - taken;
        _frameCostTotal += cost;
        _frameCostMax = Math.Max(_frameCostMax, cost);
        _writeWaitMax = Math.Max(_writeWaitMax, now - writing);
        _writeWaitTotal += now - writing;
        double rate = Stopwatch.Frequency;
        // The tracker takes seconds: the cost and write time come from Stopwatch ticks, the
        // timestamp from 100 ns ticks.
        _pace.Record(cost / rate, timestamp / (double)TimeSpan.TicksPerSecond, (now - writing) / rate);
    }

    /// <summary>Rebuilds the capture frame pool for a size the capture started delivering. A size that cannot be
    /// recreated is remembered and not retried; the report says what happened to the picture.</summary>
    private void RecreatePool(Direct3D11CaptureFramePool pool, SizeInt32 size)
    {
        // A zero or negative size, a call after Finish, or a size already refused returns without
        // trying.
        if (size.Width <= 0 || size.Height <= 0) return;
        if (_finished) return;
        if (size.Width == _recreateFailedFor.Width && size.Height == _recreateFailedFor.Height) return;
        SizeInt32 was = _poolSize;
        FitRect fit;
        string layout;
        // Keeps the two BGRA buffers used at Start; only the size changes.
        try { pool.Recreate((IDirect3DDevice)_winrtDevice!, DirectXPixelFormat.B8G8R8A8UIntNormalized, 2, size); }
        catch (Exception e)
        {
            // The refused size is remembered, so OnFrameArrived clamps frames to the texture and
            // this method does not retry that size.
            _recreateFailedFor = size;
            FirstFrameError ??= e.Message;
            Report($"the screen changed size during the recording ({was.Width}x{was.Height} -> {size.Width}x{size.Height}) " +
                $"and the capture could not follow it - {e.Message}");
            return;
        }
        _poolSize = size;
        // Success clears the refused size, so a later change back to that size gets another
        // attempt.
        _recreateFailedFor = default;
        SizeChanges++;
        fit = VideoFrameFit.Fit(size.Width, size.Height, _width, _height);
        // A size other than the starting one is described by how Fit places it; the starting size
        // means the original copy path applies again.
        layout = VideoFrameFit.Classify(size.Width, size.Height, size.Width, size.Height, _srcWidth, _srcHeight) != FrameUse.AsStarted
            ? fit.Fills(_width, _height)
                ? "the whole screen is scaled to fill it"
                : $"the whole screen is scaled into {fit.Width}x{fit.Height} at {fit.X},{fit.Y} with black bars"
            : "back to the size it started at";
        Report($"the screen changed size during the recording: {was.Width}x{was.Height} -> {size.Width}x{size.Height} " +
            $"at {Elapsed.TotalSeconds:F1} s; the video stays {_width}x{_height}, {layout}");
    }

    /// <summary>Log only: a faulting diagnostics sink must never fault the frame thread.</summary>
    private void Report(string line)
    {
        try { Diagnostic?.Invoke(line); }
        catch { }
    }

    /// <summary>Area-averaging downscale of a BGRA frame to the output size; the maps cover the capture size.</summary>
    private unsafe void DownscaleInto(byte* src, int srcRowPitch, byte* dst)
    {
        // Sums each source row into the accumulators of its output row. When the row map moves to
        // a new output row, the finished row is divided out and written. For 1440 rows into 1080,
        // rows 0 and 1 both map to 0, so output row 0 averages two source rows.
        Array.Clear(_accum);
        int curRow = 0, curCount = 0;
        for (int sy = 0; sy < _srcHeight; sy++)
        {
            int dr = _rowMap[sy];
            if (dr != curRow) { FlushRow(dst, curRow, curCount); curRow = dr; curCount = 0; }
            byte* p = src + (long)sy * srcRowPitch;
            // The arrays are pinned once per source row. Only B, G and R are summed; alpha is
            // written as 255 at flush.
            fixed (uint* acc = _accum)
            fixed (int* colMap = _colMap)
            {
                for (int sx = 0; sx < _srcWidth; sx++)
                {
                    uint* a = acc + colMap[sx] * 4;
                    byte* s = p + sx * 4;
                    *a += s[0]; a[1] += s[1]; a[2] += s[2];
                }
            }
            curCount++;
        }
        // The last output row never sees a change of row, so it is flushed after the loop.
        FlushRow(dst, curRow, curCount);
    }

    private unsafe void FlushRow(byte* dstBase, int row, int rows)
    {
        // rows is the number of source rows summed; zero leaves the output row untouched.
        if (rows <= 0) return;
        byte* p = dstBase + (long)row * _width * 4;
        for (int c = 0; c < _width; c++)
        {
            // The divisor is source rows times source columns for this output column, so 2 rows by
            // 2 columns averages 4 pixels. Each accumulator is zeroed as it is read, ready for the
            // next row.
            uint n = (uint)(rows * _colCount[c]);
            int i = c * 4;
            p[i] = (byte)(_accum[i] / n); p[i + 1] = (byte)(_accum[i + 1] / n); p[i + 2] = (byte)(_accum[i + 2] / n);
            p[i + 3] = 255;
            _accum[i] = 0; _accum[i + 1] = 0; _accum[i + 2] = 0; _accum[i + 3] = 0;
        }
    }

    /// <summary>Publish a preview frame at most 448 px wide, no faster than one every 500 ms. Called once per written frame.</summary>
    private unsafe void PublishPreview(long ticks, IntPtr frame)
    {
        // The delegate is read once so the check and the call use the same handlers. With no
        // subscriber nothing is done and the rate limit is not updated.
        var cb = PreviewFrameReady;
        if (cb is null) return;
        // Throttled on the capture clock: a frame less than 500 ms after the last preview is
        // skipped.
        if (_lastPreviewTicks != long.MinValue && ticks - _lastPreviewTicks < PreviewGapTicks) return;
        _lastPreviewTicks = ticks;
        // A frame wider than the preview is decimated by a whole step.
        int step = Math.Max(1, (_width + PreviewMaxWidth - 1) / PreviewMaxWidth);
        int w = _width / step, h = _height / step;
        // A result that small publishes nothing.
        if (w < 2 || h < 2) return;
        var pixels = _previewBuffers.Take(w * h * 4);
        byte* src = (byte*)frame;
        for (int y = 0; y < h; y++)
        {
            long srcRow = (long)(y * step) * _width * 4;
            int dstRow = y * w * 4;
            for (int x = 0; x < w; x++)
            {
                // Takes every step-th pixel of every step-th row with no averaging, and sets alpha
                // to 255.
                long s = srcRow + (long)x * step * 4;
                int d = dstRow + x * 4;
                pixels[d] = src[s]; pixels[d + 1] = src[s + 1]; pixels[d + 2] = src[s + 2]; pixels[d + 3] = 255;
            }
        }
        // Lend is given the number of subscribers, one hand-back through ReturnPreviewPixels for
        // each handler.
        _previewBuffers.Lend(pixels, cb.GetInvocationList().Length);
        // A handler that throws is ignored, so the frame thread keeps going.
        try { cb(pixels, w, h); } catch { }
    }

    /// <summary>
    /// Writes one BGRA frame to the video stream under the writer lock, or none at all: not after Finish, and never
    /// one whose timestamp is not ahead of the last one written. timestamp/duration are in 100 ns units.
    /// <paramref name="written"/> says whether the sample went to the writer.
    /// </summary>
    private void WriteBufferSample(int stream, nint data, int count, long timestamp, long duration, out bool written)
    {
        // written starts false, so every early return reports that nothing was written.
        written = false;
        lock (_writerLock)
        {
            if (_finished || _writer is null) return;
            // Timestamps must strictly increase: a frame at 1,000,000 after one at 1,000,000 is
            // dropped. The first write has no lower bound.
            if (_anyVideoWritten && timestamp <= _lastVideoTimestamp) return;
            WriteSampleTo(_writer, stream, data, count, timestamp, duration);
            // The end reached is timestamp plus duration, kept as a maximum for SaveFinal's check
            // that the merge copied everything.
            _capturedVideoEndTicks = Math.Max(_capturedVideoEndTicks, timestamp + duration);
            _lastVideoTimestamp = timestamp; _anyVideoWritten = true;
            written = true;
        }
    }

    /// <summary>Copies a byte[] into an IMFMediaBuffer-backed sample and writes it.</summary>
    private static unsafe void WriteSampleTo(IMFSinkWriter writer, int stream, byte[] data, int count, long timestamp, long duration)
    {
        // A count larger than the array throws before the array is pinned.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(count, data.Length);
        fixed (byte* ptr = data) WriteSampleTo(writer, stream, (IntPtr)ptr, count, timestamp, duration);
    }

    /// <summary>Copies <paramref name="count"/> bytes at <paramref name="data"/> into an IMFMediaBuffer-backed sample and writes it.</summary>
    private static unsafe void WriteSampleTo(IMFSinkWriter writer, int stream, IntPtr data, int count, long timestamp, long duration)
    {
        // Each write copies into a fresh Media Foundation buffer, so the caller's memory can be
        // reused as soon as this returns. The sample and the buffer are released whether or not
        // WriteSample throws.
        MFCreateMemoryBuffer(count, out var buf);
        buf.Lock(out IntPtr p, out _, out _);
        Buffer.MemoryCopy((void*)data, (void*)p, count, count);
        buf.Unlock();
        buf.SetCurrentLength(count);
        MFCreateSample(out var sample);
        sample.AddBuffer(buf);
        sample.SetSampleTime(timestamp);
        sample.SetSampleDuration(duration);
        try { writer.WriteSample(stream, sample); }
        finally { Marshal.ReleaseComObject(sample); Marshal.ReleaseComObject(buf); }
    }

    /// <summary>Hands over the whole recording's audio - 16 kHz mono - for the final step to put in the video.</summary>
    /// <param name="startOffset">Where the audio belongs in the video: TimeSpan.Zero when it goes in at its start.
    /// AudioVideoSync.Place decides what is applied.</param>
    public void AppendAudioTail(float[] mono16k, TimeSpan startOffset = default)
    {
        // Empty audio is ignored and leaves any earlier pending audio in place.
        if (mono16k.Length == 0) return;
        // Place decides the offset actually used, at 16,000 samples per second. Its results are
        // exposed for diagnostics before the audio is stored.
        var placement = AudioVideoSync.Place(startOffset, mono16k.Length, 16000);
        AudioStartOffsetApplied = placement.Applied;
        AudioStartOffsetRejected = placement.Rejected;
        AudioSamplesLeftOut = placement.SkipSamples;
        // Stored under _saveLock: a later call replaces earlier audio, and only what is stored
        // when SaveFinal runs goes into the video.
        lock (_saveLock) { _pendingAudio = mono16k; _pendingPlacement = placement; }
    }

    /// <summary>
    /// Finishes the capture file, merges the recording's audio into it and publishes the result at OutputPath. The
    /// save runs once; a later call, or one after Discard, does nothing.
    /// </summary>
    public void Finish()
    {
        // The capture is closed first, outside _saveLock, so no frame can still be written while
        // the save reads the file.
        CloseCapture();
        VideoSaveResult result;
        lock (_saveLock)
        {
            // A second Finish, or a Finish after Discard, returns here without saving or
            // reporting.
            if (SaveResult is not null || _discarded) return;
            Report(CaptureSummary());
            if (_previewBuffers.Lends > 0)
                Report($"preview: {_previewBuffers.Lends} frame(s) handed to the page in {_previewBuffers.Made} array(s)");
            // The save runs under _saveLock, so a concurrent Discard waits and then finds
            // SaveResult set.
            result = SaveFinal();
            SaveResult = result;
        }
        // Runs after the lock is released; with SaveResult now set, the pending audio is dropped
        // here.
        ReleaseBuffers();
        Report(result.Describe());
    }

    /// <summary>
    /// Releases the frame memory and the preview buffers, and the pending audio once a save or a discard has decided
    /// what happens to it.
    /// </summary>
    private void ReleaseBuffers()
    {
        _frameMemory.Release();
        _previewBuffers.Release();
        // Never block: a busy lock is a save in progress, which decides the audio itself.
        if (!Monitor.TryEnter(_saveLock)) return;
        // The audio is dropped only once an outcome exists; before Finish or Discard it stays for
        // a later save.
        try { if (SaveResult is not null || _discarded) _pendingAudio = null; }
        finally { Monitor.Exit(_saveLock); }
    }

    private string CaptureSummary()
    {
        // Numbers are formatted with the invariant culture, so the log reads the same in every
        // locale.
        static string I(FormattableString s) => FormattableString.Invariant(s);
        string pace = _pace.Describe();
        bool paused = _pause.IsPaused;
        // The pause part appears only when there was a pause or the recording is paused right now.
        string pacing = _pause.Pauses == 0 && !paused ? ""
            : I($"; {_pause.Pauses} pause(s), {PausedTime.TotalSeconds:F1} s left out, {FramesDroppedWhilePaused} frames dropped while paused") +
                (paused ? ", stopped while paused" : "");
        // The delivery figures are left out before any frame. Ticks of 100 ns are turned into ms
        // by dividing by 10,000.
        return $"capture: {FramesWritten} frames written of {FramesArrived} that arrived, {KeepAliveFramesWritten} keep-alive; " +
            I($"a frame took {FrameCostMeanMs:F0} ms on average and {FrameCostMaxMs:F0} ms at most ") +
            I($"(the writer {WriteWaitMeanMs:F0} ms of it on average, {WriteWaitMaxMs:F0} ms at most), the frame thread at most {PacePeakBusyShare * 100:F0}% busy; ") +
            pace + pacing + "; " + _pace.DescribeSlots() +
            (_deliveryFloor == long.MaxValue ? "" : I($"; a frame reached the frame thread {_deliveryFloor / 10_000.0:F1} ms after its capture at the soonest, the first one {-_frameClockOffset / 10_000.0:F1} ms"));
    }

    /// <summary>Throws the recording away: no video is published and the capture file is removed.</summary>
    public void Discard()
    {
        // The capture stops first. The file is deleted only when no save has happened, so a
        // recording that was already saved keeps its files.
        CloseCapture();
        lock (_saveLock)
            if (SaveResult is null && !_discarded)
            {
                _discarded = true;
                try { if (File.Exists(_tempPath)) File.Delete(_tempPath); } catch { }
            }
        // Discard also disposes, so the recorder cannot be used afterwards.
        Dispose();
    }

    /// <summary>
    /// Stops the capture and finalizes the capture file. Runs once; gated by _finished.
    /// </summary>
    private void CloseCapture()
    {
        // The timer is disposed on every call, before the _finished check. A tick already running
        // is stopped by the _finished check under the lock.
        try { _keepAlive?.Dispose(); } catch { }
        _keepAlive = null;
        // _finished is set under the writer lock, so after this line no frame or repeat write
        // starts, and a second call returns here.
        lock (_writerLock) { if (_finished) return; _finished = true; }
        try { _session?.Dispose(); } catch { }
        // The handler is unsubscribed before the pool is disposed, and both happen before the
        // writer is finalized.
        try { if (_framePool is not null) { _framePool.FrameArrived -= OnFrameArrived; _framePool.Dispose(); } } catch { }
        lock (_writerLock)
            if (_writer is not null)
            {
                // DoFinalize completes the file. Its failure is kept for the save's message rather
                // than thrown, and the writer is released either way.
                try { _writer.DoFinalize(); }
                catch (Exception e) { _captureCloseError = e.Message; }
                try { Marshal.ReleaseComObject(_writer); } catch { }
                _writer = null;
            }
    }

    /// <summary>The final video: the capture file's video and the recording's audio merged into a staging file, checked,
    /// flushed to the disk and moved to OutputPath. Every failure is recorded in the result.</summary>
    private VideoSaveResult SaveFinal()
    {
        // Checks run in order and the first problem wins: missing capture file, no frame, output
        // already present. Then come the merge, a probe of the merged file's streams and duration,
        // the check on how far the copied video reaches, the flush and the move.
        var sw = Stopwatch.StartNew();
        var audio = _pendingAudio ?? [];
        var merged = new RemuxCounts();
        TimeSpan audioPlayed = TimeSpan.Zero;
        string? problem;
        if (!File.Exists(_tempPath)) problem = "the capture's video file is missing";
        else if (FramesWritten + KeepAliveFramesWritten == 0) problem = "no video frame was captured";
        else if (File.Exists(_outputPath)) problem = Path.GetFileName(_outputPath) + " already exists";
        else
        {
            var merge = VideoRemux.MergePathFor(_outputPath);
            try
            {
                // The merge writes to a separate path, so a failed merge never leaves a partial
                // file under the output name.
                merged = Remux(merge, audio, _pendingPlacement);
                var written = Probe(merge);
                // audioPlayed is the merged file's own duration, in 100 ns ticks.
                audioPlayed = TimeSpan.FromTicks(written.DurationTicks);
                problem = VideoRemux.Check(new FileInfo(merge).Length, written.VideoStreams, written.AudioStreams,
                    merged.AudioChunks > 0, written.DurationTicks, merged.EndTicks)
                    .Problem;
                // The merged video must reach as far as the capture wrote.
                problem ??= VideoRemux.CheckCopiedVideo(merged.VideoEndTicks, CapturedVideoEndTicks()).Problem;
                // The file must be on the disk before it becomes the recording, not only in the file system's memory.
                problem ??= FlushToDisk(merge);
                problem ??= Publish(merge, _outputPath);
            }
            catch (Exception e) { problem = $"the merge failed ({e.GetType().Name}: {e.Message})"; }
            // A DoFinalize error is appended only when something went wrong.
            if (problem is not null && _captureCloseError is not null) problem += "; closing the capture's file had failed (" + _captureCloseError + ")";
            // A failed merge file is removed, and the capture file stays.
            if (problem is not null) try { if (File.Exists(merge)) File.Delete(merge); } catch { }
        }

        // The capture file counts as kept unless its deletion after a successful save is
        // confirmed.
        bool tempKept = true;
        if (problem is null) try { File.Delete(_tempPath); tempKept = File.Exists(_tempPath); } catch { }
        return new VideoSaveResult(problem is null, _outputPath, _tempPath, tempKept, sw.Elapsed, merged, audioPlayed, problem);
    }

    /// <summary>How far along the capture's own timeline its file's samples reached.</summary>
    private long CapturedVideoEndTicks()
    {
        // Read under the same lock the frame and timer threads hold when they write it.
        lock (_writerLock) return _capturedVideoEndTicks;
    }

    /// <summary>Flushes the merged file's buffers to the disk, retrying briefly while another process holds it.</summary>
    private static string? FlushToDisk(string path)
    {
        // Up to ten tries, 200 ms apart, retrying only on IOException while the file exists, so a
        // handle held for 1 s costs about five retries. Flush(true) writes through the operating
        // system's buffers to the disk.
        for (int attempt = 1; ; attempt++)
        {
            try { using var flush = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read); flush.Flush(true); return null; }
            catch (IOException) when (attempt < 10 && File.Exists(path))
            { Thread.Sleep(200); continue; }
            catch (Exception e) { return "the merged file could not be flushed to the disk (" + e.GetType().Name + ": " + e.Message + ")"; }
        }
    }

    /// <summary>Moves the merged file to the recording's name, retrying briefly while another process holds it; an
    /// existing file is never overwritten.</summary>
    private static string? Publish(string merge, string final)
    {
        // Moves without overwriting. An IOException is retried up to nine times, 200 ms apart, but
        // only while the target does not exist. The tenth failure, or any other exception, becomes
        // the problem text, which says the target exists when it does.
        for (int attempt = 1; ; attempt++)
            try
            {
                File.Move(merge, final, false);
                return null;
            }
            catch (IOException) when (attempt < 10 && !File.Exists(final)) { Thread.Sleep(200); }
            catch (Exception e)
            { return File.Exists(final) ? Path.GetFileName(final) + " already exists" : "the merged file could not be moved to " + Path.GetFileName(final) + " (" + e.GetType().Name + ": " + e.Message + ")"; }
    }

    /// <summary>Merges this capture's file with the audio into <paramref name="output"/>.</summary>
    private RemuxCounts Remux(string output, float[] audio, AudioPlacement placement) =>
        RemuxCapture(_tempPath, output, audio, placement, _audioBitrate, CapturedVideoEndTicks(), Report);

    /// <summary>
    /// The capture file's video, passed through without re-encoding, with the audio in <paramref name="placement"/>
    /// encoded as AAC, written to <paramref name="output"/>.
    /// </summary>
    /// <param name="report">Receives what the merge has to say, such as a reader that stopped short.</param>
    public static RemuxCounts RemuxCapture(string capturePath, string output, float[] audio, AudioPlacement placement,
        int audioBitrate, long capturedEndTicks, Action<string>? report = null, int readerSampleLimit = int.MaxValue)
    {
        // Say swallows exceptions from the reporter, so diagnostics cannot stop the merge.
        void Say(string line)
        {
            try { report?.Invoke(line); }
            catch { }
        }
        // A null audio array throws; an empty one gives a video-only result.
        ArgumentNullException.ThrowIfNull(audio);
        // Started here too, because this static method can run without a recorder.
        MediaFoundationApi.Startup();

        IMFSourceReader? reader = null;
        IMFSinkWriter? writer = null;
        try
        {
            MFInterop.MFCreateSourceReaderFromURL(capturePath, null, out reader);
            reader.SetStreamSelection(-2, false);   // all streams
            reader.SetStreamSelection(-4, true);    // the first video stream
            // The native compressed type is set as current and reused for the output stream, so
            // samples pass through without being decoded or re-encoded.
            reader.GetNativeMediaType(-4, 0, out var nativeType);
            reader.SetCurrentMediaType(-4, IntPtr.Zero, nativeType);
            writer = CreateWriter(output, null, throttled: false);
            writer.AddStream(nativeType, out int videoStream);
            // -1 marks that there is no audio stream, and the chunk sequence is then empty.
            int audioStream = audio.Length > 0 ? AddAudioStream(writer, audioBitrate) : -1;
            writer.BeginWriting();

            var sink = writer;
            // One repair state spans both the reader's samples and any read from the file itself,
            // so times continue across the switch.
            var times = new SampleTimeRepair();
            // ReadVideo is lazy: samples are pulled from the reader only while Interleave runs, so
            // the reader and writer must stay alive until it returns.
            var video = ReadVideo(reader, times, capturePath, capturedEndTicks, Say, readerSampleLimit);
            IEnumerable<AudioChunk> chunks = audioStream >= 0
                ? VideoRemux.AudioChunks(audio, placement)
                : Array.Empty<AudioChunk>();
            // Interleave feeds video samples and audio chunks to the two callbacks. Each video
            // sample is released after it is written, and each audio chunk is copied into a new
            // sample.
            var counts = VideoRemux.Interleave(video, chunks,
                sample =>
                {
                    try { sink.WriteSample(videoStream, sample); }
                    finally { Marshal.ReleaseComObject(sample); }
                },
                chunk => WriteSampleTo(sink, audioStream, chunk.Pcm, chunk.Bytes, chunk.Timestamp, chunk.Duration));
            // A merge with no video is an error, so SaveFinal reports a failure.
            if (counts.VideoSamples == 0) throw new InvalidOperationException("the capture's file held no video samples");
            if (times.Repaired > 0) Say($"the merge put {times.Repaired} of {counts.VideoSamples} video samples at the time their durations give, " +
                $"not where the capture file's reader placed them (from sample {times.FirstRepairedIndex}, " +
                FormattableString.Invariant($"up to {times.LargestCorrectionTicks / 10_000.0:F0} ms off)"));
            // Finalized only after every sample is written. An earlier exception skips this, and
            // the finally just releases.
            writer.DoFinalize();
            return counts;
        }
        finally
        {
            // Release the COM interfaces held here explicitly rather than leaving them to the finalizer.
            if (writer is not null)
            {
                try { Marshal.ReleaseComObject(writer); } catch { }
            }
            if (reader is not null)
            {
                try { Marshal.ReleaseComObject(reader); } catch { }
            }
        }
    }

    /// <summary>The capture file's video samples as the source reader hands them out, stamped where they belong; when the
    /// reader fails or stops short of what the capture wrote, the rest is read from the file itself.</summary>
    private static IEnumerable<(long Time, long Duration, IMFSample Sample)> ReadVideo(IMFSourceReader reader, SampleTimeRepair times,
        string capturePath, long capturedEndTicks, Action<string> say, int readerSampleLimit)
    {
        // delivered counts samples taken from the reader, copiedEnd is the furthest time plus
        // duration reached, and lastDuration is the final sample's duration. All three feed the
        // test for a reader that stopped short and the hand-over to the file.
        long delivered = 0, copiedEnd = 0, lastDuration = 0;
        string? readerFailed = null;
        var recent = new Queue<long>(64);   // the sizes of the most recent samples the reader handed out
        // The capture file's own keyframe marks are read alongside, so each sample's clean-point
        // flag can follow the file; their summary is reported when reading ends.
        using (var marks = CaptureKeyframeMarks.Open(capturePath))
        {
            // readerSampleLimit can stop reading early; the remainder is then read from the file
            // when ReaderStoppedShort says so.
            while (delivered < readerSampleLimit)
            {
                var (flags, timestamp, sample, error) = ReadNextSample(reader);
                // A COM or cast failure ends reading from the reader, and the rest is tried from
                // the file.
                if (error is not null) { readerFailed = error; break; }
                if ((flags & MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ERROR) != 0)
                {
                    // A sample that arrives with the error flag is released, not passed on.
                    if (sample is not null) Marshal.ReleaseComObject(sample);
                    readerFailed = "it reported an error";
                    break;
                }
                if (sample is not null)
                {
                    // The source's own duration, so the writer knows the sample's running time.
                    long duration = 0;
                    // The duration stays zero when it cannot be read.
                    try { sample.GetSampleDuration(out duration); } catch { }
                    // times.Next may move the sample to the time its predecessors' durations give;
                    // the sample's time is rewritten only then.
                    long captured = times.Next((long)timestamp, duration);
                    if (captured != (long)timestamp) sample.SetSampleTime(captured);
                    delivered++;
                    // A negative duration counts as zero for how far the copy reaches.
                    copiedEnd = Math.Max(copiedEnd, captured + Math.Max(0L, duration));
                    lastDuration = duration;
                    if (recent.Count == 64) recent.Dequeue();
                    recent.Enqueue(TotalLength(sample));
                    MarkAsTheCaptureFile(sample, marks);
                    yield return (captured, duration, sample);
                }
                // End of stream is checked after the sample, so a last sample that arrives with
                // the flag is still passed on.
                if ((flags & MF_SOURCE_READER_FLAG.MF_SOURCE_READERF_ENDOFSTREAM) != 0) break;
            }
            string? described = marks.Describe();
            if (described is not null) say(described);
        }
        // No fallback is needed when the reader finished cleanly and reached as far as the capture
        // wrote.
        if (readerFailed is null && !VideoRemux.ReaderStoppedShort(copiedEnd, capturedEndTicks, lastDuration)) yield break;
        // The last 64 sample lengths go along, for RestAfter to line up against the file's own
        // lengths.
        foreach (var item in ReadRestOfCapture(capturePath, delivered, copiedEnd, capturedEndTicks, times, say, readerFailed, recent.ToArray()))
            yield return item;
    }

    /// <summary>The capture file's samples after the ones the source reader delivered, read from the file itself and
    /// passed on as they were written; reports how far it got.</summary>
    private static IEnumerable<(long Time, long Duration, IMFSample Sample)> ReadRestOfCapture(string capturePath, long delivered,
        long copiedEnd, long capturedEndTicks, SampleTimeRepair times, Action<string> say, string? readerFailed,
        IReadOnlyList<long> readerLengths)
    {
        string? refused = null;
        // head opens the single report line that is made in every case.
        string head = (readerFailed is not null
                ? "the capture file's reader failed (" + readerFailed + ")"
                : "the capture file's reader ended") +
            FormattableString.Invariant($" after {delivered} samples, {Seconds(copiedEnd):F2} s of the {Seconds(capturedEndTicks):F2} s the capture wrote");
        CaptureFileVideo file;
        // If the file cannot be opened, the merge carries on with what the reader gave, unless the
        // reader itself failed, in which case this throws.
        try { file = CaptureFileVideo.Open(capturePath); }
        catch (Exception e)
        {
            say(head + "; the rest could not be read from the file itself: " + e.Message);
            if (readerFailed is not null) throw new InvalidOperationException("reading the capture's file failed (" + readerFailed + ")", e);
            yield break;
        }
        long read = 0, readEnd = copiedEnd;
        using (file)
        {
            // RestAfter skips the samples already delivered and reports any refusal through the
            // callback.
            foreach (var sample in VideoRemux.RestAfter(file.Samples(), delivered, copiedEnd, why => refused = why, readerLengths, file.ReaderLengths))
            {
                byte[]? bytes = file.ReadAnnexB(sample);
                // A sample whose NAL units do not add up to its size ends the copy and becomes the
                // stop reason.
                if (bytes is null) { refused = $"sample {sample.Index}'s NAL units do not fill it"; break; }
                // Samples from the file go through the same repair as the reader's, so their times
                // follow on.
                long at = times.Next(sample.StartTicks, sample.DurationTicks);
                read++;
                readEnd = Math.Max(readEnd, at + sample.DurationTicks);
                // Each becomes a fresh sample that carries the file's keyframe flag.
                yield return (at, sample.DurationTicks, NewVideoSample(bytes, at, sample.DurationTicks, sample.IsSync));
            }
        }
        // A refusal here takes precedence over the file reader's own stop reason.
        string? stopped = refused ?? file.StoppedBecause;
        say(head + "; the merge read " + (read != 0 ? $"the other {read}" : "no more") + " from the file itself (not re-encoded)" +
            FormattableString.Invariant($", to {Seconds(readEnd):F2} s") + (stopped is not null ? ", and stopped: " + stopped : ""));
        // Throws only when the reader failed and the read from the file also stopped. Either one
        // alone still yields a result, which SaveFinal's checks then judge.
        if (readerFailed is not null && stopped is not null)
            throw new InvalidOperationException("reading the capture's file failed (" + readerFailed + "); read by the app itself, it " + stopped);
    }

    /// <summary>A sample's total length, or -1 when it cannot be read.</summary>
    private static long TotalLength(IMFSample sample)
    {
        // -1 stands for unreadable, and that is the value CaptureKeyframeMarks and the queue of
        // recent lengths then receive.
        try { sample.GetTotalLength(out int total); return total; } catch (Exception) { return -1L; }
    }

    /// <summary>
    /// Sets or clears the sample's clean-point (keyframe) mark where the capture file's own keyframe marks say otherwise
    /// than the reader did.
    /// </summary>
    private static void MarkAsTheCaptureFile(IMFSample sample, CaptureKeyframeMarks marks)
    {
        // A null from marks.Next leaves the sample as the reader gave it. Otherwise the
        // clean-point item is set to 1 or removed, and a failure to change it is ignored.
        bool? isSync = CleanPointOf(sample);
        if (marks.Next(TotalLength(sample), isSync) is { } isClean && isClean != isSync) try
        {
            if (isClean) sample.SetUINT32(MFSampleExtension_CleanPoint, 1);
            else sample.DeleteItem(MFSampleExtension_CleanPoint);
        }
        catch (Exception) { }
    }

    /// <summary>Null when the read failed; <c>false</c> when the sample carries no clean-point mark or a zero one.</summary>
    private static bool? CleanPointOf(IMFSample sample)
    {
        try
        {
            // Items are scanned by key, so a missing clean-point item reads as false instead of
            // making GetUINT32 fail; any COM failure gives null.
            sample.GetCount(out int count);
            for (int i = 0; i < count; i++)
            {
                sample.GetItemByIndex(i, out var key, IntPtr.Zero);
                if (key == MFSampleExtension_CleanPoint)
                {
                    sample.GetUINT32(MFSampleExtension_CleanPoint, out int value);
                    return value != 0;
                }
            }
            return false;
        }
        catch (Exception) { return null; }
    }

    /// <summary>One ReadSample call on the first video stream; a COM or cast failure comes back as the error text.</summary>
    private static (MF_SOURCE_READER_FLAG Flags, ulong Timestamp, IMFSample? Sample, string? Error) ReadNextSample(IMFSourceReader reader)
    {
        try
        {
            // Only COM and cast failures become error text; any other exception propagates.
            reader.ReadSample(-4, 0, out _, out MF_SOURCE_READER_FLAG flags, out ulong timestamp, out IMFSample sample);
            return (flags, timestamp, sample, null);
        }
        catch (Exception e) when (e is COMException or InvalidCastException)
        {
            return (default, 0, null, e.GetType().Name + ": " + e.Message);
        }
    }

    /// <summary>
    /// Converts 100 ns ticks to seconds; 15,000,000 gives 1.5.
    /// </summary>
    private static double Seconds(long ticks) => ticks / (double)TimeSpan.TicksPerSecond;

    /// <summary>An IMFSample backed by a copy of one byte[].</summary>
    private static IMFSample NewVideoSample(byte[] data, long timestamp, long duration, bool sync)
    {
        // The buffer reference is released in the finally because the sample holds its own
        // reference after AddBuffer. The sample is released only on failure; otherwise the caller
        // owns it and releases it after writing.
        MFCreateMemoryBuffer(data.Length, out var buf);
        try
        {
            buf.Lock(out nint p, out _, out _);
            try { Marshal.Copy(data, 0, p, data.Length); }
            finally { buf.Unlock(); }
            buf.SetCurrentLength(data.Length);
            MFCreateSample(out var sample);
            try
            {
                sample.AddBuffer(buf);
                sample.SetSampleTime(timestamp);
                sample.SetSampleDuration(duration);
                if (sync) sample.SetUINT32(MFSampleExtension_CleanPoint, 1);
                return sample;
            }
            catch { Marshal.ReleaseComObject(sample); throw; }
        }
        finally { Marshal.ReleaseComObject(buf); }
    }

    /// <summary>What the file itself says: how many video streams there are, how many audio, and its duration.</summary>
    private readonly record struct FileProbe(int VideoStreams, int AudioStreams, long DurationTicks);

    private static FileProbe Probe(string path)
    {
        IMFSourceReader? reader = null;
        // Used as the PROPVARIANT for the duration attribute; PropVariantClear empties it before
        // the memory is freed in the finally.
        nint variant = Marshal.AllocHGlobal(32);
        try
        {
            MFInterop.MFCreateSourceReaderFromURL(path, null, out reader);
            int video = 0, audio = 0;
            // Counts video and audio streams by trying stream indices until GetNativeMediaType
            // fails, at most 16.
            for (int i = 0; i < 16; i++)
            {
                IMFMediaType t;
                try { reader.GetNativeMediaType(i, 0, out t); }
                catch (COMException) { break; }
                t.GetMajorType(out var type);
                if (type == MFMediaType_Video) video++; else if (type == MFMediaType_Audio) audio++;
                Marshal.ReleaseComObject(t);
            }
            // Zeroed first, so an attribute that is not filled in reads as VT_EMPTY.
            for (int i = 0; i < 32; i++) Marshal.WriteByte(variant, i, 0);
            long duration = 0;
            // The duration is taken only when the attribute's type tag is an unsigned 64-bit
            // value, read 8 bytes in; otherwise it stays zero. It is in 100 ns units.
            if (reader.GetPresentationAttribute(-1, MF_PD_DURATION, variant) >= 0   // the media source
                && Marshal.ReadInt16(variant) == VT_UI8) duration = Marshal.ReadInt64(variant, 8);
            PropVariantClear(variant);
            return new FileProbe(video, audio, duration);
        }
        finally
        {
            Marshal.FreeHGlobal(variant);
            if (reader is not null) try { Marshal.ReleaseComObject(reader); } catch { }
        }
    }

    public void Dispose()
    {
        // Closing and buffer release run on every call, but the device objects are released only
        // once, in order: staging texture, context, device, then the WinRT wrapper. A frame being
        // handled is waited for; one that arrives later finds the capture finished.
        CloseCapture();
        ReleaseBuffers();
        lock (_frameLock)
        {
            if (_disposed) return; _disposed = true;
            _staging?.Dispose(); _context?.Dispose(); _device?.Dispose(); _winrtDevice?.Dispose();
        }
    }

    public static IReadOnlyList<MonitorInfo> Monitors()
    {
        // Each monitor's rectangle gives its size, and flag bit 1 marks the primary; names are
        // numbered in enumeration order. The callback returns true so the enumeration continues.
        var list = new List<MonitorInfo>();
        EnumDisplayMonitors(nint.Zero, nint.Zero, (nint hMonitor, nint _, ref RECT _, nint _) =>
        {
            // cbSize is set to the extended structure's size, so the device name is filled in as
            // well.
            var info = new MONITORINFOEXW { cbSize = Marshal.SizeOf<MONITORINFOEXW>() };
            if (GetMonitorInfoW(hMonitor, ref info))
            {
                bool primary = (info.dwFlags & 1) != 0;
                int w = info.rcMonitor.right - info.rcMonitor.left;
                int h = info.rcMonitor.bottom - info.rcMonitor.top;
                string name = $"Display {list.Count + 1} ({w}x{h}){(primary ? " - primary" : "")}";
                list.Add(new MonitorInfo(hMonitor, name, primary, w, h, info.szDevice ?? ""));
            }
            return true;
        }, nint.Zero);
        // The primary comes first. OrderByDescending is stable, so the other monitors keep their
        // enumeration order and their numbers.
        return list.OrderByDescending(m => m.IsPrimary).ToList();
    }

    /// <summary>The monitor a window is on (the nearest one), or null when it matches none of the listed monitors.</summary>
    public static MonitorInfo? MonitorForWindow(nint hwnd)
    {
        if (hwnd == nint.Zero) return null;
        // The nearest monitor's handle is matched against a fresh enumeration, so the result has
        // the same name and size that Monitors gives.
        var monitor = MonitorFromWindow(hwnd, MONITOR_DEFAULTTONEAREST);
        if (monitor == nint.Zero) return null;
        foreach (var m in Monitors())
            if (m.Handle == monitor) return m;
        return null;
    }

    /// <summary>
    /// The monitor to capture for a process: the one the window CallWindowFinder picks (matching
    /// <paramref name="titleLooksLikeCall"/>) is on, else null - the caller falls back to the primary display.
    /// </summary>
    public static MonitorInfo? MonitorForProcess(int processId, Func<string, bool>? titleLooksLikeCall, out CallWindowPick? pick) =>
        MonitorForProcess(processId, null, titleLooksLikeCall, out pick, out _);

    /// <summary><see cref="MonitorForProcess(int, Func{string, bool}?, out CallWindowPick?)"/>, but the process may also be
    /// found by its image name; <paramref name="imageName"/> is the one that was used.</summary>
    public static MonitorInfo? MonitorForProcess(int processId, string? processName,
        Func<string, bool>? titleLooksLikeCall, out CallWindowPick? pick, out string? imageName)
    {
        pick = null;
        imageName = null;
        // A non-positive id, no window, a window on no listed monitor or any exception gives null,
        // with pick cleared.
        if (processId <= 0) return null;
        try
        {
            pick = CallWindowFinder.Find(processId, titleLooksLikeCall, processName, out imageName);
            var monitor = pick is null ? null : MonitorForWindow(pick.Window.Handle);
            if (monitor is null) pick = null;
            return monitor;
        }
        catch
        {
            pick = null;
            return null;
        }
    }

    public sealed record MonitorInfo(nint Handle, string Name, bool IsPrimary, int Width, int Height, string DeviceName = "");

    // --- Direct3D / WinRT interop ---

    [DllImport("user32.dll")] private static extern nint MonitorFromWindow(nint hwnd, uint dwFlags);

    /// <summary>
    /// Wraps a DXGI device as a WinRT IDirect3DDevice; the returned pointer carries a reference
    /// that the caller releases.
    /// </summary>
    [DllImport("d3d11.dll", ExactSpelling = true)]
    private static extern Result CreateDirect3D11DeviceFromDXGIDevice(nint dxgiDevice, out nint graphicsDevice);

    /// <summary>
    /// Gives access to the D3D11 texture behind a WinRT surface; OnFrameArrived uses it for each
    /// frame.
    /// </summary>
    [ComImport, Guid("A9B3D012-3DF2-4EE3-B8D1-8695F457D3C1"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDirect3DDxgiInterfaceAccess
    {
        nint GetInterface(ref Guid iid);
    }

    /// <summary>
    /// Makes capture items from window or monitor handles; the constructor uses the monitor form.
    /// </summary>
    [ComImport, Guid("3628E81B-3CAC-4C60-B7F4-23CE0E0C3356"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IGraphicsCaptureItemInterop
    {
        nint CreateForWindow(nint window, ref Guid iid);
        nint CreateForMonitor(nint monitor, ref Guid iid);
    }

    // --- Media Foundation GUIDs ---

    private static readonly Guid MFT_CATEGORY_VIDEO_ENCODER = new("f79eac7d-e545-4387-bdee-d647d7bde42a");
    private static readonly Guid MFT_FRIENDLY_NAME_Attribute = new("314ffbae-5b41-4c95-9c19-4e7d586face3");
    private static readonly Guid MFT_ENUM_HARDWARE_URL_Attribute = new("2fb866ac-b078-4942-ab6c-003d05cda674");
    private static readonly Guid MFMediaType_Video = new("73646976-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFMediaType_Audio = new("73647561-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFVideoFormat_RGB32 = new("00000016-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFVideoFormat_H264 = new("34363248-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFVideoFormat_HEVC = new("43564548-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFAudioFormat_PCM = new("00000001-0000-0010-8000-00AA00389B71");
    private static readonly Guid MFAudioFormat_AAC = new("00001610-0000-0010-8000-00AA00389B71");
    private static readonly Guid MF_MT_MAJOR_TYPE = new("48EBA18E-F8C9-4687-BF11-0A74C9F96A8F");
    private static readonly Guid MF_MT_SUBTYPE = new("F7E34C9A-42E8-4714-B74B-CB29D72C35E5");
    private static readonly Guid MF_MT_AVG_BITRATE = new("20332624-FB0D-4D9E-BD0D-CBF6786C102E");
    private static readonly Guid MF_MT_FRAME_SIZE = new("1652C33D-D6B2-4012-B834-72030849A37D");
    private static readonly Guid MF_MT_FRAME_RATE = new("C459A2E8-3D2C-4E44-B132-FEE5156C7BB0");
    private static readonly Guid MF_MT_PIXEL_ASPECT_RATIO = new("C6376A1E-8D0A-4027-BE45-6D9A0AD39BB6");
    private static readonly Guid MF_MT_INTERLACE_MODE = new("E2724BB8-E676-4806-B4B2-A8D6EFB44CCD");
    private static readonly Guid MF_MT_DEFAULT_STRIDE = new("644B4E48-1E02-4516-B0EB-C01CA9D49AC6");
    private static readonly Guid MF_MT_AUDIO_SAMPLES_PER_SECOND = new("5FAEEAE7-0290-4C31-9E8A-C534F68D9DBA");
    private static readonly Guid MF_MT_AUDIO_BITS_PER_SAMPLE = new("F2DEB57F-40FA-4764-AA33-ED4F2D1FF669");
    private static readonly Guid MF_MT_AUDIO_NUM_CHANNELS = new("37E48BF5-645E-4C5B-89DE-ADA9E29B696A");
    private static readonly Guid MF_MT_AUDIO_AVG_BYTES_PER_SECOND = new("1AAB75C8-CFEF-451C-AB95-AC034B8E1731");
    private static readonly Guid MF_MT_AUDIO_BLOCK_ALIGNMENT = new("322DE230-9EEB-43BD-AB7A-FF412251541D");
    private static readonly Guid MF_READWRITE_ENABLE_HARDWARE_TRANSFORMS = new("A634A91C-822B-41B9-A494-4DE4643612B0");
    private static readonly Guid MF_SINK_WRITER_DISABLE_THROTTLING = new("08B845D8-2B74-4AFE-9D53-BE16D2D5AE4F");
    private static readonly Guid MF_TRANSCODE_CONTAINERTYPE = new("150FF23F-4ABC-478B-AC4F-E1916FBA1CCA");
    private static readonly Guid MFTranscodeContainerType_FMPEG4 = new("9BA876F1-419F-4B77-A1E0-35959D9D4004");
    private static readonly Guid MFTranscodeContainerType_MPEG4 = new("DC6CD05D-B9D0-40EF-BD35-FA622C1AB28A");
    private static readonly Guid MF_PD_DURATION = new("6C990D33-BB8E-477A-8598-0D5D96FCD88A");
    private static readonly Guid MFSampleExtension_CleanPoint = new("9CDF01D8-A0F0-43BA-B077-EAA06CBD728A");

    /// <summary>
    /// IMFTransform up to GetAttributes, enough to read an encoder transform's attributes.
    /// </summary>
    [ComImport, Guid("bf94c121-5b05-4e6f-8000-ba598961414d"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFTransformProbe
    {
        /// <summary>
        /// The method order must match the COM interface's vtable. The first five methods only hold
        /// their slots so GetAttributes lands in the right place, and they are never called.
        /// </summary>
        [PreserveSig] int GetStreamLimits(nint a, nint b, nint c, nint d);
        [PreserveSig] int GetStreamCount(nint a, nint b);
        [PreserveSig] int GetStreamIDs(int a, nint b, int c, nint d);
        [PreserveSig] int GetInputStreamInfo(int a, nint b);
        [PreserveSig] int GetOutputStreamInfo(int a, nint b);
        [PreserveSig] int GetAttributes(out nint attributes);
    }

    /// <summary>IMFAttributes up to GetAllocatedString, enough to read a transform's string attributes.</summary>
    [ComImport, Guid("2cd2d921-c447-44a7-a13c-4adabfc247e3"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFAttributesProbe
    {
        /// <summary>
        /// The same rule applies here: the ten methods before GetAllocatedString only hold vtable
        /// slots.
        /// </summary>
        [PreserveSig] int GetItem(nint a, nint b);
        [PreserveSig] int GetItemType(nint a, nint b);
        [PreserveSig] int CompareItem(nint a, nint b, nint c);
        [PreserveSig] int Compare(nint a, int b, nint c);
        [PreserveSig] int GetUINT32(nint a, nint b);
        [PreserveSig] int GetUINT64(nint a, nint b);
        [PreserveSig] int GetDouble(nint a, nint b);
        [PreserveSig] int GetGUID(nint a, nint b);
        [PreserveSig] int GetStringLength(nint a, nint b);
        [PreserveSig] int GetString(nint a, nint b, int c, nint d);
        [PreserveSig] int GetAllocatedString(ref Guid key, out nint value, out int length);
    }

    /// <summary>The version of IMFSinkWriter that names the transforms a stream uses.</summary>
    [ComImport, Guid("588d72ab-5bc1-496a-8714-b70617141b25"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IMFSinkWriterExProbe
    {
        /// <summary>
        /// Declared in the sink writer's vtable order up to GetTransformForStream. The type test in
        /// DescribeEncoder succeeds only when the writer supports this interface.
        /// </summary>
        [PreserveSig] int AddStream(nint a, nint b);
        [PreserveSig] int SetInputMediaType(int a, nint b, nint c);
        [PreserveSig] int BeginWriting();
        [PreserveSig] int WriteSample(int a, nint b);
        [PreserveSig] int SendStreamTick(int a, long b);
        [PreserveSig] int PlaceMarker(int a, nint b);
        [PreserveSig] int NotifyEndOfSegment(int a);
        [PreserveSig] int Flush(int a);
        [PreserveSig] int DoFinalize();
        [PreserveSig] int GetServiceForStream(int a, nint b, nint c, out nint d);
        [PreserveSig] int GetStatistics(int a, nint b);
        [PreserveSig] int GetTransformForStream(int streamIndex, int transformIndex,
            out Guid category, [MarshalAs(UnmanagedType.IUnknown)] out object? transform);
    }

    /// <summary>
    /// With PreserveSig false, a failing HRESULT from these calls becomes an exception.
    /// </summary>
    [DllImport("mfplat.dll", PreserveSig = false)] private static extern void MFCreateSample(out IMFSample sample);
    [DllImport("mfplat.dll", PreserveSig = false)] private static extern void MFCreateMemoryBuffer(int cbMaxLength, out IMFMediaBuffer buffer);
    [DllImport("mfplat.dll", PreserveSig = false)] private static extern void MFCreateMediaType(out IMFMediaType mediaType);
    [DllImport("mfplat.dll", PreserveSig = false)] private static extern void MFCreateAttributes(out IMFAttributes attributes, int initialSize);

    // --- user32 ---

    private delegate bool MonitorEnumProc(nint hMonitor, nint hdc, ref RECT rect, nint lParam);
    [DllImport("user32.dll")] private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc proc, nint lParam);

    private struct RECT { public int left, top, right, bottom; }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEXW
    {
        /// <summary>
        /// Must hold the structure's size before GetMonitorInfoW is called, which Monitors does.
        /// </summary>
        public int cbSize;
        public RECT rcMonitor, rcWork;
        public int dwFlags;
        /// <summary>
        /// Fixed 32-character field holding the monitor's device name.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfoW(nint hMonitor, ref MONITORINFOEXW info);

    // --- ole32 ---

    private const short VT_UI8 = 21;

    /// <summary>
    /// Frees whatever the PROPVARIANT holds and resets it; Probe calls it before freeing the
    /// memory.
    /// </summary>
    [DllImport("ole32.dll")] private static extern int PropVariantClear(nint pvar);
}
