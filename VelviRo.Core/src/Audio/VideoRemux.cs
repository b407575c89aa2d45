namespace VelviRo.Core.Audio;

/// <summary>One chunk of the merge's audio: 16-bit mono PCM at 48 kHz and where it plays, in 100 ns ticks.</summary>
public readonly record struct AudioChunk(byte[] Pcm, int Bytes, long Timestamp, long Duration);

/// <summary>What a check of the merge found wrong, or a null problem when nothing was.</summary>
public readonly record struct RemuxCheck(string? Problem);

/// <summary>
/// The pure parts of merging a screen capture's video with the recording's audio: where the files
/// go, how the audio is cut into chunks, in what order the samples are written, and the checks
/// that decide whether the merged file may become the recording.
/// </summary>
public static class VideoRemux
{
    /// <summary>The sample rate of the merged file's audio track.</summary>
    public const int OutputSampleRate = 48_000;
    /// <summary>How much shorter than written a file or a copy may end before it counts as cut short: half a second.</summary>
    public const long ToleranceTicks = 5_000_000;
    private const int InputSampleRate = 16_000;

    /// <summary>The capture's video-only file, beside the output: "call.mp4" gives "call.capture.mp4".</summary>
    public static string TempPathFor(string outputPath) => Path.ChangeExtension(outputPath, ".capture.mp4");

    /// <summary>The merged file before it is moved to the output: "call.mp4" gives "call.merging.mp4".</summary>
    public static string MergePathFor(string outputPath) => Path.ChangeExtension(outputPath, ".merging.mp4");

    /// <summary>
    /// The 16 kHz mono recording as one-second chunks of 48 kHz 16-bit PCM (linear interpolation),
    /// the first placed at the placement's leading gap after its trimmed samples are left out.
    /// </summary>
    public static IEnumerable<AudioChunk> AudioChunks(float[] mono16k, AudioPlacement placement)
    {
        int skip = Math.Clamp(placement.SkipSamples, 0, mono16k.Length);
        int outSamples = (mono16k.Length - skip) * (OutputSampleRate / InputSampleRate);
        long start = Math.Max(0L, placement.LeadingGapTicks);
        for (int first = 0; first < outSamples; first += OutputSampleRate)
        {
            int count = Math.Min(OutputSampleRate, outSamples - first);
            var pcm = new byte[count * 2];
            for (int i = 0; i < count; i++)
            {
                double at = skip + (first + i) * (double)InputSampleRate / OutputSampleRate;
                int lo = (int)at;
                float a = mono16k[lo], b = lo + 1 < mono16k.Length ? mono16k[lo + 1] : a;
                short s = (short)Math.Round(Math.Clamp(a + (b - a) * (at - lo), -1f, 1f) * short.MaxValue);
                pcm[2 * i] = (byte)s;
                pcm[2 * i + 1] = (byte)(s >> 8);
            }
            yield return new AudioChunk(pcm, pcm.Length, start + first * TimeSpan.TicksPerSecond / OutputSampleRate,
                count * TimeSpan.TicksPerSecond / OutputSampleRate);
        }
    }

    /// <summary>
    /// Writes the video samples and audio chunks in time order - each chunk before the first video
    /// sample that starts after it - and counts what was written and where it ends.
    /// </summary>
    public static RemuxCounts Interleave<T>(IEnumerable<(long Time, long Duration, T Sample)> video, IEnumerable<AudioChunk> audio,
        Action<T> writeVideo, Action<AudioChunk> writeAudio)
    {
        int videoSamples = 0, audioChunks = 0;
        long end = 0, videoEnd = 0;
        using var chunks = audio.GetEnumerator();
        bool pending = chunks.MoveNext();
        void WriteAudioUpTo(long time)
        {
            while (pending && chunks.Current.Timestamp <= time)
            {
                writeAudio(chunks.Current);
                audioChunks++;
                end = Math.Max(end, chunks.Current.Timestamp + chunks.Current.Duration);
                pending = chunks.MoveNext();
            }
        }
        foreach (var (time, duration, sample) in video)
        {
            WriteAudioUpTo(time);
            writeVideo(sample);
            videoSamples++;
            videoEnd = Math.Max(videoEnd, time + Math.Max(0L, duration));
            end = Math.Max(end, videoEnd);
        }
        WriteAudioUpTo(long.MaxValue);
        return new RemuxCounts(videoSamples, audioChunks, end, videoEnd);
    }

    /// <summary>Whether the source reader ended more than its last sample's length before the capture's end.</summary>
    public static bool ReaderStoppedShort(long copiedEndTicks, long capturedEndTicks, long lastDurationTicks) =>
        capturedEndTicks - copiedEndTicks > Math.Max(0L, lastDurationTicks);

    /// <summary>The merged file as it was probed, against what the merge wrote into it.</summary>
    public static RemuxCheck Check(long fileBytes, int videoStreams, int audioStreams, bool audioWritten,
        long durationTicks, long writtenEndTicks)
    {
        if (fileBytes <= 0) return new("the merged file is empty");
        if (videoStreams < 1) return new("the merged file has no video stream");
        if (audioWritten && audioStreams < 1) return new("the merged file has no audio stream");
        if (durationTicks < writtenEndTicks - ToleranceTicks)
            return new(FormattableString.Invariant(
                $"the merged file plays {durationTicks / 1e7:F2} s of the {writtenEndTicks / 1e7:F2} s written into it"));
        return new(null);
    }

    /// <summary>Whether the merge copied the capture's video as far as the capture wrote it.</summary>
    public static RemuxCheck CheckCopiedVideo(long copiedEndTicks, long capturedEndTicks) =>
        copiedEndTicks < capturedEndTicks - ToleranceTicks
            ? new(FormattableString.Invariant(
                $"the merged video ends at {copiedEndTicks / 1e7:F2} s, the capture wrote {capturedEndTicks / 1e7:F2} s"))
            : new(null);

    /// <summary>
    /// The capture file's samples after the first <paramref name="delivered"/>, which a reader has
    /// already handed over - but only when the reader's last sample lengths match the file's
    /// samples at the same places (either Annex-B form; a length of -1 is not compared). Otherwise
    /// nothing is returned and <paramref name="refuse"/> is told why.
    /// </summary>
    public static IEnumerable<CaptureSample> RestAfter(IEnumerable<CaptureSample> samples, long delivered, long copiedEndTicks,
        Action<string> refuse, IReadOnlyList<long> readerLengths, Func<CaptureSample, (long Bare, long WithSets)?> fileLengths)
    {
        long compareFrom = delivered - readerLengths.Count;
        long index = 0;
        foreach (var sample in samples)
        {
            long at = index++;
            if (at < delivered)
            {
                if (at < compareFrom) continue;
                long length = readerLengths[(int)(at - compareFrom)];
                if (length < 0) continue;
                var file = fileLengths(sample);
                if (file is not { } f || (f.Bare != length && f.WithSets != length))
                {
                    refuse($"the reader's sample {at} was {length} bytes, the file's is " +
                        (file is { } g ? $"{g.Bare} ({g.WithSets} with its parameter sets)" : "not whole"));
                    yield break;
                }
                continue;
            }
            if (sample.StartTicks + sample.DurationTicks <= copiedEndTicks) continue;
            yield return sample;
        }
        if (index < delivered)
            refuse($"the capture file lists {index} samples, fewer than the {delivered} the reader delivered");
    }
}
