using NAudio.Wave;
using NAudio.Wave.SampleProviders;
using System.IO;
using System.Threading.Tasks;

namespace VelviRo.Core.Audio;

/// <summary>
/// Decodes and resamples an audio/video container into the 16 kHz mono float
/// stream the transcription services expect. Mirrors <see cref="AudioEngine"/>,
/// which does the same conversion for live microphone capture, so file imports
/// are transcoded identically to recordings.
/// </summary>
public static class AudioFileProcessor
{
    // Same target as AudioEngine.
    private const int TargetSampleRate = 16000;
    private const int TargetChannels = 1;

    public static readonly IReadOnlySet<string> SupportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
    {
        ".mov", ".mp4", ".m4a", ".m4v",
        ".wav", ".mp3", ".aiff", ".aif", ".flac", ".caf", ".wma", ".ogg",
        ".webm", ".avi", ".mkv", ".wmv"
    };

    /// <summary>
    /// True only for a non-empty extension present in SupportedExtensions, compared
    /// case-insensitively.
    /// </summary>
    public static bool IsSupported(string filePath)
    {
        var extension = Path.GetExtension(filePath);
        return !string.IsNullOrEmpty(extension) && SupportedExtensions.Contains(extension);
    }

    /// <summary>
    /// Reads an audio/video file, decodes it and converts it to 16 kHz mono.
    /// </summary>
    public static async Task<float[]> ExtractAudioAsync(
        string filePath,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default)
    {
        // Checked up front so a missing file gives FileNotFoundException rather than four decoder
        // errors.
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Audio file not found.", filePath);
        }

        var fileName = Path.GetFileName(filePath);

        Report($"AudioFileProcessor: Opening {fileName}");

        // Decoders are tried in turn: Media Foundation, NAudio's AudioFileReader,
        // a plain WaveFileReader for .wav files, and finally ffmpeg when it is installed.
        // Every failure is collected so the final error names each attempt.
        var errors = new List<string>();

        try
        {
            Report("AudioFileProcessor: Strategy 1 -- MediaFoundationReader");
            var samples = await Task.Run(() => ReadWithMediaFoundation(filePath, progress, cancellationToken), cancellationToken);
            Report($"AudioFileProcessor: Strategy 1 succeeded -- {samples.Length} samples ({samples.Length / (double)TargetSampleRate:F1}s)");
            return samples;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            var error = $"MediaFoundation: {ex.Message}";
            Report($"AudioFileProcessor: Strategy 1 failed: {error}");
            errors.Add(error);
        }

        try
        {
            Report("AudioFileProcessor: Strategy 2 -- AudioFileReader");
            var samples = await Task.Run(() => ReadWithAudioFileReader(filePath, progress, cancellationToken), cancellationToken);
            Report($"AudioFileProcessor: Strategy 2 succeeded -- {samples.Length} samples ({samples.Length / (double)TargetSampleRate:F1}s)");
            return samples;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            var error = $"AudioFileReader: {ex.Message}";
            Report($"AudioFileProcessor: Strategy 2 failed: {error}");
            errors.Add(error);
        }

        // The raw WAVE reader is only attempted for .wav names; other containers go straight to
        // ffmpeg.
        if (HasWavExtension(filePath))
        {
            try
            {
                Report("AudioFileProcessor: Strategy 3 -- WaveFileReader");
                var samples = await Task.Run(() => ReadWithWaveFileReader(filePath, progress, cancellationToken), cancellationToken);
                Report($"AudioFileProcessor: Strategy 3 succeeded -- {samples.Length} samples ({samples.Length / (double)TargetSampleRate:F1}s)");
                return samples;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                var error = $"WaveFileReader: {ex.Message}";
                Report($"AudioFileProcessor: Strategy 3 failed: {error}");
                errors.Add(error);
            }
        }

        var ffmpeg = FindFfmpeg();
        if (ffmpeg is not null)
        {
            try
            {
                Report($"AudioFileProcessor: Strategy 4 -- ffmpeg ({ffmpeg})");
                var samples = await ReadWithFfmpegAsync(ffmpeg, filePath, progress, cancellationToken);
                Report($"AudioFileProcessor: Strategy 4 succeeded -- {samples.Length} samples ({samples.Length / (double)TargetSampleRate:F1}s)");
                return samples;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                var error = $"ffmpeg: {ex.Message}";
                Report($"AudioFileProcessor: Strategy 4 failed: {error}");
                errors.Add(error);
            }
        }
        else
        {
            // Name the missing dependency instead of pretending nothing else exists.
            errors.Add("ffmpeg: not installed (install it and this format will work)");
            Report("AudioFileProcessor: Strategy 4 skipped -- no ffmpeg on PATH");
        }

        var combined = string.Join("\n", errors);
        Report($"AudioFileProcessor: ALL STRATEGIES FAILED:\n{combined}");

        // FindFfmpeg is cached, so this repeats the earlier lookup result without probing again.
        var installHint = FindFfmpeg() is null
            ? "\n\nThis container needs ffmpeg to open. Install it (winget install Gyan.FFmpeg) and try again — Lesskeys will pick it up automatically."
            : string.Empty;

        throw new AudioFileException($"Failed to extract audio from {fileName}.{installHint}\n\nErrors:\n{combined}");
    }

    /// <summary>
    /// The ffmpeg decoder, resolved once: PATH first, then the usual Windows install
    /// locations — winget links into %LOCALAPPDATA%\Microsoft\WinGet\Links. Null when
    /// not installed.
    /// </summary>
    public static string? FindFfmpeg()
    {
        // An empty string caches "not found", so a missing ffmpeg is probed only once per process
        // while null means not yet looked up.
        if (s_ffmpegPath is not null)
        {
            return s_ffmpegPath.Length == 0 ? null : s_ffmpegPath;
        }

        // The PATH entry is confirmed by actually running it; the fixed locations
        // only need to exist.
        var candidates = new List<string> { "ffmpeg.exe" };
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        candidates.Add(Path.Combine(local, "Microsoft", "WinGet", "Links", "ffmpeg.exe"));
        candidates.Add(Path.Combine(programFiles, "ffmpeg", "bin", "ffmpeg.exe"));
        candidates.Add(Path.Combine(@"C:\", "ffmpeg", "bin", "ffmpeg.exe"));
        candidates.Add(Path.Combine(local, "Programs", "ffmpeg", "bin", "ffmpeg.exe"));

        foreach (var candidate in candidates)
        {
            try
            {
                // For the bare name, only a zero exit within 4 seconds counts; a hung or failing
                // ffmpeg moves on to the fixed paths.
                if (candidate == "ffmpeg.exe") // PATH lookup: confirm `ffmpeg -version` runs at all
                {
                    using var probe = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = "ffmpeg",
                        Arguments = "-version",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        RedirectStandardError = true,
                        CreateNoWindow = true
                    });
                    if (probe is not null)
                    {
                        probe.WaitForExit(4000);
                        if (probe.HasExited && probe.ExitCode == 0)
                        {
                            // Stored as the bare name so later starts resolve it through PATH
                            // again.
                            s_ffmpegPath = "ffmpeg";
                            return s_ffmpegPath;
                        }
                    }
                }
                else if (File.Exists(candidate))
                {
                    s_ffmpegPath = candidate;
                    return s_ffmpegPath;
                }
            }
            catch
            {
                // Not present / not runnable here — try the next location.
            }
        }

        // Cached empty string, not null, so the miss is remembered.
        s_ffmpegPath = string.Empty;
        return null;
    }

    /// <summary>
    /// Converts via an ffmpeg child process into a temporary WAV that is always deleted, even on
    /// failure or cancellation.
    /// </summary>
    private static async Task<float[]> ReadWithFfmpegAsync(
        string ffmpeg,
        string filePath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // Decode straight to 16 kHz mono WAV in temp, then read it with the
        // shared WaveFileReader path.
        var temp = Path.Combine(Path.GetTempPath(), $"lesskeys-extract-{Guid.NewGuid():N}.wav");
        try
        {
            var startInfo = new System.Diagnostics.ProcessStartInfo
            {
                FileName = ffmpeg,
                UseShellExecute = false,
                RedirectStandardError = true,
                RedirectStandardOutput = true,
                CreateNoWindow = true
            };
            // -nostdin keeps ffmpeg from waiting on console input; -vn drops video so only the
            // audio track is written.
            startInfo.ArgumentList.Add("-nostdin");
            startInfo.ArgumentList.Add("-loglevel");
            startInfo.ArgumentList.Add("error");
            startInfo.ArgumentList.Add("-i");
            // ArgumentList passes the path as one argument, so spaces or quotes in it need no
            // escaping.
            startInfo.ArgumentList.Add(filePath);
            startInfo.ArgumentList.Add("-vn");
            startInfo.ArgumentList.Add("-ac");
            startInfo.ArgumentList.Add(TargetChannels.ToString());
            startInfo.ArgumentList.Add("-ar");
            startInfo.ArgumentList.Add(TargetSampleRate.ToString());
            startInfo.ArgumentList.Add("-f");
            startInfo.ArgumentList.Add("wav");
            startInfo.ArgumentList.Add("-y");
            startInfo.ArgumentList.Add(temp);

            using var process = System.Diagnostics.Process.Start(startInfo) ?? throw new AudioFileException("could not start ffmpeg");
            // stderr is drained before waiting for exit so a full pipe cannot block ffmpeg; stdout
            // is redirected but never read.
            string stderr;
            try
            {
                stderr = await process.StandardError.ReadToEndAsync(cancellationToken);
                await process.WaitForExitAsync(cancellationToken);
            }
            catch (OperationCanceledException)
            {
                // A cancelled import ends ffmpeg too, before the finally deletes its temp file.
                try { process.Kill(entireProcessTree: true); process.WaitForExit(); } catch { }
                throw;
            }
            if (process.ExitCode != 0)
            {
                // Only the last stderr line is kept, as it usually holds the actual error, keeping
                // the combined message short.
                throw new AudioFileException(string.IsNullOrWhiteSpace(stderr) ? $"exit {process.ExitCode}" : stderr.Trim().Split('\n').Last().Trim());
            }

            // Under 64 bytes the file can hold little beyond the WAV header, so it is treated as
            // having no audio.
            if (!File.Exists(temp) || new FileInfo(temp).Length < 64)
            {
                throw new AudioFileException("produced no audio (is there an audio track?)");
            }

            // The ffmpeg pass counts as the first half; reading its WAV reports nothing, so the bar
            // goes from one half straight to the end rather than back to 0.
            progress?.Report(0.5);

            var result = ReadWithWaveFileReader(temp, null, cancellationToken);
            progress?.Report(1);
            return result;
        }
        finally
        {
            try
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
            catch
            {
                // Temp cleanup is best-effort.
            }
        }
    }

    /// <summary>
    /// First-choice decoder. Media Foundation reads the audio track out of the file (video streams
    /// are never touched) and decodes everything Windows itself can demux.
    /// </summary>
    private static float[] ReadWithMediaFoundation(
        string filePath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        using var reader = new MediaFoundationReader(filePath);

        return ConvertToTargetFormat(reader, reader.TotalTime, progress, cancellationToken);
    }

    /// <summary>
    /// NAudio's broad-coverage reader, which picks a decoder by file extension and already
    /// delivers float samples.
    /// </summary>
    private static float[] ReadWithAudioFileReader(
        string filePath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        using var reader = new AudioFileReader(filePath);

        return ConvertSampleProviderToTargetFormat(reader, reader.WaveFormat, reader.TotalTime, progress, cancellationToken);
    }

    /// <summary>
    /// Reads a RIFF/WAVE file directly; used for .wav files and for the WAV that ffmpeg produces.
    /// </summary>
    private static float[] ReadWithWaveFileReader(
        string filePath,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        using var reader = new WaveFileReader(filePath);

        return ConvertToTargetFormat(reader, reader.TotalTime, progress, cancellationToken);
    }

    /// <summary>
    /// Drive the resample loop over an already-constructed WaveStream (MediaFoundationReader or
    /// WaveFileReader both derive from WaveStream, so this is shared). IEEE float feeds
    /// WaveToSampleProvider directly; integer PCM picks the provider for its bit depth, with
    /// 8-bit PCM first converted to 16-bit through WaveFormatConversionStream.
    /// </summary>
    private static float[] ConvertToTargetFormat(
        WaveStream source,
        TimeSpan totalDuration,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        var format = source.WaveFormat;

        Report($"AudioFileProcessor: Source format -- {format.SampleRate}Hz, {format.Channels}ch, {format.BitsPerSample}bit, {format.Encoding}");

        ISampleProvider sampleProvider;
        // The 8-bit widening stream, disposed once the conversion is done.
        WaveFormatConversionStream? widened = null;
        if (format.Encoding == WaveFormatEncoding.IeeeFloat)
        {
            sampleProvider = new WaveToSampleProvider(source);
        }
        else if (format.Encoding == WaveFormatEncoding.Pcm)
        {
            switch (format.BitsPerSample)
            {
                case 8:
                    // 8-bit PCM has no direct sample provider here, so it is widened to 16-bit at
                    // the same rate and channel count first.
                    sampleProvider = new Pcm16BitToSampleProvider(widened = new WaveFormatConversionStream(
                        new WaveFormat(format.SampleRate, 16, format.Channels), source));
                    break;
                case 16:
                    sampleProvider = new Pcm16BitToSampleProvider(source);
                    break;
                case 24:
                    sampleProvider = new Pcm24BitToSampleProvider(source);
                    break;
                case 32:
                    sampleProvider = new Pcm32BitToSampleProvider(source);
                    break;
                default:
                    throw new AudioFileException($"Unsupported PCM bit depth: {format.BitsPerSample}");
            }
        }
        else
        {
            // Any other encoding: let WaveToSampleProvider try; if it can't, surface that clearly rather than emit garbage.
            try
            {
                sampleProvider = new WaveToSampleProvider(source);
            }
            catch (Exception ex)
            {
                throw new AudioFileException($"Unsupported audio encoding: {format.Encoding} ({ex.Message})");
            }
        }

        using (widened)
            return ConvertSampleProviderToTargetFormat(sampleProvider, format, totalDuration, progress, cancellationToken);
    }

    private static float[] ConvertSampleProviderToTargetFormat(
        ISampleProvider sampleProvider,
        WaveFormat sourceFormat,
        TimeSpan totalDuration,
        IProgress<double>? progress,
        CancellationToken cancellationToken)
    {
        // Stereo is averaged at half gain per side so the mono sum cannot exceed the louder input.
        if (sourceFormat.Channels == 2)
        {
            sampleProvider = new StereoToMonoSampleProvider(sampleProvider)
            {
                LeftVolume = 0.5f,
                RightVolume = 0.5f
            };
        }
        else if (sourceFormat.Channels > 2)
        {
            // StereoToMono only accepts stereo input; multichannel sources are averaged down to
            // mono, so every channel, a 5.1 track's centre included, is heard.
            sampleProvider = new ChannelAverageSampleProvider(sampleProvider);
        }

        if (sourceFormat.SampleRate != TargetSampleRate)
        {
            sampleProvider = new WdlResamplingSampleProvider(sampleProvider, TargetSampleRate);
            Report($"AudioFileProcessor: Resampling {sourceFormat.SampleRate}Hz -> {TargetSampleRate}Hz");
        }

        var totalSeconds = totalDuration.TotalSeconds;
        // Sizes the list from the reported duration; e.g. 90.5 s × 16000 = 1448000 samples.
        // Unknown duration falls back to one minute.
        var expectedSamples = totalSeconds > 0 ? (int)(totalSeconds * TargetSampleRate) : TargetSampleRate * 60;

        var accumulated = new List<float>(expectedSamples);
        var buffer = new float[TargetSampleRate]; // ~1s of mono float framed per read
        var totalRead = 0;
        var lastReport = DateTime.UtcNow;

        int read;
        while ((read = sampleProvider.Read(buffer, 0, buffer.Length)) > 0)
        {
            // Checked after each read, so cancellation lands within about one buffer of decoding.
            cancellationToken.ThrowIfCancellationRequested();

            for (var i = 0; i < read; i++)
            {
                accumulated.Add(buffer[i]);
            }

            totalRead += read;

            // Report at most every 100 ms, plus the terminal report below.
            var now = DateTime.UtcNow;
            if (progress is not null && (now - lastReport).TotalMilliseconds >= 100.0)
            {
                lastReport = now;
                if (expectedSamples > 0)
                {
                    // Capped at 0.99 because duration is an estimate; only the completed read
                    // reports 1.0.
                    var fraction = Math.Min((double)totalRead / expectedSamples, 0.99); // hold off 100% until we've fully drained
                    progress.Report(fraction);
                }
            }
        }

        if (progress is not null)
        {
            progress.Report(1.0);
        }

        // A decoder that opens but yields nothing fails here so the caller moves on to the next
        // strategy.
        if (accumulated.Count == 0)
        {
            throw new AudioFileException("No audio samples could be extracted from the file.");
        }

        Report($"AudioFileProcessor: Extracted {accumulated.Count} samples " +
                            $"({accumulated.Count / (double)TargetSampleRate:F1}s)");

        return accumulated.ToArray();
    }

    // Set by the host to route decode diagnostics to its log; null = none.
    public static Action<string>? Diagnostic { get; set; }

    private static string? s_ffmpegPath;

    private static void Report(string message)
    {
        // Logging must never break decoding, so exceptions from the host's handler are swallowed.
        try { Diagnostic?.Invoke(message); } catch { }
    }
    private static bool HasWavExtension(string filePath) =>
        string.Equals(Path.GetExtension(filePath), ".wav", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Exception thrown when audio file extraction fails.
/// </summary>
public class AudioFileException : Exception
{
    public AudioFileException(string message) : base(message) { }
    public AudioFileException(string message, Exception innerException) : base(message, innerException) { }
}
