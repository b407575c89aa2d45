using VelviRo.Core.Utilities;

namespace VelviRo.Core.Audio;

/// <summary>
/// Files failed dictation audio for retry once the transcription service is reachable again,
/// so the only recording of what was said survives an app restart.
///
/// WAV on purpose: it is easy to decode, and a file can be played by hand when diagnosing a
/// lost clip. Capture is mono at 16 kHz, so a one-minute clip is ~1.9 MB.
/// </summary>
public sealed class DictationRetryStore
{
    /// <summary>The sample rate clips are stored at.</summary>
    public const int SampleRate = 16000;

    /// <summary>Only the freshest failures are worth keeping.</summary>
    public const int MaxClips = 3;

    /// <summary>24 MB, about 13 minutes of 16 kHz mono.</summary>
    public const long MaxTotalBytes = 24L * 1024 * 1024;

    const string ClipExtension = ".wav";
    const string TempExtension = ".tmp";

    /// <summary>The process-wide store at the default directory.</summary>
    public static DictationRetryStore Shared { get; } = new();

    readonly string _directory;
    readonly object _gate = new();

    /// <param name="directory">Where clips are kept. The default is a DictationRetry folder
    /// under the platform data root, created on demand.</param>
    public DictationRetryStore(string? directory = null)
    {
        _directory = directory ?? ResolveDefaultDirectory();
    }

    /// <summary>
    /// Resolves without throwing: if <c>AppPaths.DataRoot</c> throws, a per-user temp
    /// directory is used instead. Nothing is created here; it is created on demand by
    /// <see cref="SaveFailedClip"/>.
    /// </summary>
    static string ResolveDefaultDirectory()
    {
        try { return Path.Combine(AppPaths.DataRoot, "DictationRetry"); }
        catch (Exception) { return Path.Combine(Path.GetTempPath(), "Elrirex", "DictationRetry"); }
    }

    public string DirectoryPath => _directory;

    /// <summary>Whether any clip is waiting for a connection.</summary>
    public bool HasPendingClip()
    {
        lock (_gate) return EnumerateClips().Count > 0;
    }

    /// <summary>
    /// Persists <paramref name="samples"/> and returns its path, or null when nothing was
    /// saved — an empty recording, or a disk that refused. Pruning runs on every save, so
    /// the directory converges on its bounds without a background thread.
    /// </summary>
    public string? SaveFailedClip(float[] samples, DateTimeOffset? timestamp = null)
    {
        if (samples == null || samples.Length <= 0)
            return null;

        // Millisecond stamp in the file name; two saves in the same millisecond share a name and
        // the later one replaces the earlier.
        var stamp = (timestamp ?? DateTimeOffset.Now).ToString("yyyyMMdd-HHmmss-fff");
        lock (_gate)
        {
            try
            {
                // Created here on demand, so read paths must tolerate a missing directory.
                Directory.CreateDirectory(_directory);
                var final = Path.Combine(_directory, $"fail-{stamp}{ClipExtension}");
                // Write-then-rename: a crash mid-write leaves a .tmp that Prune clears, never
                // a truncated .wav.
                var temp = final + TempExtension;
                File.WriteAllBytes(temp, EncodeWav(samples));
                // overwrite: true lets a temp left over with the same name be replaced rather than
                // failing the save.
                File.Move(temp, final, overwrite: true);
                // Runs after the move so the new clip counts toward the caps; being newest, it is
                // never the one removed.
                Prune();
                return final;
            }
            catch (Exception)
            {
                // Any disk error yields null; the caller cannot tell which step failed.
                return null;
            }
        }
    }

    /// <summary>
    /// The freshest failed clip, or null. A clip that will not decode is deleted rather
    /// than retried.
    /// </summary>
    public DictationRetryClip? LoadPendingClip()
    {
        lock (_gate)
        {
            foreach (var path in EnumerateClips())
            {
                float[]? samples = null;
                try { samples = DecodeWav(File.ReadAllBytes(path)); }
                catch (Exception) { }
                // A clip that decodes to no samples is treated the same as one that fails to
                // decode, and is deleted.
                if (samples is { Length: > 0 })
                    return new DictationRetryClip(path, samples);
                TryDelete(path);
            }
            return null;
        }
    }

    /// <summary>Removes one clip. Callers delete exactly what they loaded, so a second
    /// failure saved during the attempt is never swept out from under it.</summary>
    public void Delete(string? path)
    {
        if (string.IsNullOrEmpty(path)) return;
        lock (_gate) TryDelete(path);
    }

    /// <summary>Removes every file in the directory.</summary>
    public void Clear()
    {
        lock (_gate)
        {
            if (!Directory.Exists(_directory)) return;
            foreach (var path in Directory.EnumerateFiles(_directory))
                TryDelete(path);
        }
    }

    /// <summary>
    /// Deletes stale temps, clips that cannot be read, and clips beyond the count and
    /// byte caps. Returns how many files were removed.
    /// </summary>
    internal int Prune()
    {
        if (!Directory.Exists(_directory)) return 0;
        var removed = 0;

        // Materialized first so deleting does not change the directory while it is being
        // enumerated.
        foreach (var temp in Directory.EnumerateFiles(_directory, $"*{TempExtension}").ToList())
            if (TryDelete(temp)) removed++;

        var clips = EnumerateClips();
        long total = 0;
        for (var i = 0; i < clips.Count; i++)
        {
            var path = clips[i];
            long length;
            // A clip whose size cannot be read is deleted, not skipped, so it cannot block the
            // caps on every save.
            try { length = new FileInfo(path).Length; }
            catch (Exception)
            {
                if (TryDelete(path)) removed++;
                continue;
            }

            var overCount = i >= MaxClips;
            // The newest clip (i == 0) is always kept even if it alone exceeds 24 MB; only older
            // clips give way to the byte cap.
            var overBytes = i > 0 && total + length > MaxTotalBytes;
            if (overCount || overBytes)
            {
                if (TryDelete(path)) removed++;
            }
            else
            {
                total += length;
            }
        }
        return removed;
    }

    /// <summary>Newest first, by last-write time with a filename fallback for clips written
    /// on the same tick.</summary>
    List<string> EnumerateClips()
    {
        if (!Directory.Exists(_directory)) return new List<string>();
        try
        {
            return Directory.EnumerateFiles(_directory, $"*{ClipExtension}")
                .Select(path => (Path: path, Written: SafeWriteTime(path)))
                .OrderByDescending(entry => entry.Written)
                .ThenByDescending(entry => entry.Path, StringComparer.OrdinalIgnoreCase)
                .Select(entry => entry.Path)
                .ToList();
        }
        catch (Exception) { return new List<string>(); }
    }

    static DateTime SafeWriteTime(string path)
    {
        // An unreadable time sorts the file last, so it is the first to be pruned.
        try { return File.GetLastWriteTimeUtc(path); }
        catch (Exception) { return DateTime.MinValue; }
    }

    static bool TryDelete(string path)
    {
        try
        {
            if (!File.Exists(path)) return false;
            File.Delete(path);
            return true;
        }
        catch (Exception) { return false; }
    }

    /// <summary>
    /// PCM16 mono WAV. Float samples clamp to normal range — a hot signal must not wrap on
    /// the way down, which would turn a loud word into a full-scale click on replay.
    /// </summary>
    internal static byte[] EncodeWav(float[] samples)
    {
        // Two bytes per sample; e.g. 60 s at 16 kHz gives 1 920 000 bytes plus the 44-byte header.
        var dataSize = samples.Length * 2;
        var bytes = new byte[44 + dataSize];
        void PutAscii(int offset, string text)
        {
            for (var i = 0; i < text.Length; i++)
                bytes[offset + i] = (byte)text[i];
        }

        PutAscii(0, "RIFF");
        // RIFF size counts everything after this field: the 36 remaining header bytes plus the
        // data.
        BitConverter.TryWriteBytes(bytes.AsSpan(4), 36 + dataSize);
        PutAscii(8, "WAVE");
        PutAscii(12, "fmt ");
        BitConverter.TryWriteBytes(bytes.AsSpan(16), 16);
        BitConverter.TryWriteBytes(bytes.AsSpan(20), (short)1);           // PCM
        BitConverter.TryWriteBytes(bytes.AsSpan(22), (short)1);           // mono
        BitConverter.TryWriteBytes(bytes.AsSpan(24), SampleRate);
        BitConverter.TryWriteBytes(bytes.AsSpan(28), SampleRate * 2);     // byte rate
        BitConverter.TryWriteBytes(bytes.AsSpan(32), (short)2);           // block align
        BitConverter.TryWriteBytes(bytes.AsSpan(34), (short)16);          // bits per sample
        PutAscii(36, "data");
        BitConverter.TryWriteBytes(bytes.AsSpan(40), dataSize);

        for (var i = 0; i < samples.Length; i++)
        {
            var clamped = Math.Clamp(samples[i], -1f, 1f);
            // Scaled by 32767, so -1 maps to -32767 and the decoder divides by the same value to
            // round-trip.
            BitConverter.TryWriteBytes(bytes.AsSpan(44 + i * 2), (short)(clamped * short.MaxValue));
        }
        return bytes;
    }

    /// <summary>
    /// Walks the RIFF chunk list rather than assuming the canonical 44-byte header, because
    /// other writers insert LIST and fact chunks. Only PCM16 is decoded; anything else is null.
    /// </summary>
    internal static float[]? DecodeWav(byte[] data)
    {
        if (data.Length < 44) return null;
        if (!Matches(data, 0, "RIFF") || !Matches(data, 8, "WAVE")) return null;

        short format = 0, bits = 0;
        var offset = 12;
        while (offset + 8 <= data.Length)
        {
            var size = BitConverter.ToUInt32(data, offset + 4);
            var body = offset + 8;

            // The format fields are read only when the 16-byte PCM body is fully inside the
            // buffer.
            if (Matches(data, offset, "fmt ") && offset + 8 + 16 <= data.Length)
            {
                format = BitConverter.ToInt16(data, offset + 8);
                bits = BitConverter.ToInt16(data, offset + 22);
            }
            else if (Matches(data, offset, "data"))
            {
                // A data chunk seen before any fmt chunk fails here, since format is still 0.
                if (format != 1 || bits != 16) return null;
                // An empty data chunk, or a size past the buffer (a truncated file), is rejected.
                var available = data.Length - body;
                if (size == 0 || size > available) return null;
                // An odd byte count drops the trailing half-sample.
                var count = (int)size / 2;
                var samples = new float[count];
                for (var i = 0; i < count; i++)
                    samples[i] = BitConverter.ToInt16(data, body + i * 2) / (float)short.MaxValue;
                return samples;
            }

            // Chunks are word-aligned: an odd-size chunk is followed by a pad byte that the
            // size field does not count.
            var next = 8L + size + (size & 1);
            // Stops on a chunk size that would run the offset past int range instead of wrapping.
            if (next <= 0 || offset + next > int.MaxValue) return null;
            offset += (int)next;
        }
        return null;
    }

    static bool Matches(byte[] data, int offset, string tag)
    {
        if (offset + tag.Length > data.Length) return false;
        for (var i = 0; i < tag.Length; i++)
            if (data[offset + i] != (byte)tag[i]) return false;
        return true;
    }
}

/// <summary>A failed dictation held on disk for retry, and its decoded samples.</summary>
public sealed record DictationRetryClip(string Path, float[] Samples);
