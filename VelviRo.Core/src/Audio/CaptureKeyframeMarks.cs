namespace VelviRo.Core.Audio;

/// <summary>
/// Sets the keyframe marks another reader gives a capture file's samples against the marks
/// the file itself declares, counts where they differ and describes the result for a log.
/// </summary>
public sealed class CaptureKeyframeMarks : IDisposable
{
    /// <summary>How many changed samples are named beside the count.</summary>
    private const int Named = 5;

    private readonly CaptureFileVideo? _file;
    private readonly IEnumerator<CaptureSample>? _samples;
    private readonly string? _unreadable;
    private readonly long _setsBytes;
    private string? _lostBecause;
    private readonly List<long> _changedAt = new();
    private long _lostAt = -1;

    public CaptureKeyframeMarks(CaptureFileVideo file)
    {
        ArgumentNullException.ThrowIfNull(file);
        _file = file;
        _samples = file.Samples().GetEnumerator();
        _setsBytes = file.ParameterSets.Sum(set => (long)(3 + set.Length));
    }

    /// <summary>The capture file could not be read: the merge's own marks stand, and Describe says why.</summary>
    private CaptureKeyframeMarks(string unreadable)
    {
        _unreadable = unreadable;
    }

    /// <summary>Opens the file's own view of the same samples a merge would read from it.</summary>
    public static CaptureKeyframeMarks Open(string path)
    {
        CaptureFileVideo? file = null;
        try
        {
            file = CaptureFileVideo.Open(path);
            return new CaptureKeyframeMarks(file);
        }
        catch (Exception failed)
        {
            file?.Dispose();
            return new CaptureKeyframeMarks(failed.Message);
        }
    }

    /// <summary>Every sample the merge asked about, whether or not the file could answer.</summary>
    public long Samples { get; private set; }

    /// <summary>Samples the file's own reading could be set against the reader's on.</summary>
    public long FromFile { get; private set; }

    /// <summary>Samples the reader marked as keyframes that the file does not.</summary>
    public long Unmarked { get; private set; }

    /// <summary>Samples the file marks as keyframes that the reader left unmarked.</summary>
    public long Marked { get; private set; }

    /// <summary>
    /// The file's own keyframe mark for the next sample the merge read, checked against the
    /// length the reader handed it over at, or null once the two can no longer be matched.
    /// </summary>
    public bool? Next(long readerLength, bool? readerMark)
    {
        // Count the sample before any early return, so Samples still covers everything asked for
        // after the match is lost.
        long index = Samples++;
        if (_samples is null || _lostBecause is not null)
        {
            return null;
        }
        (long Bare, long WithSets)? bytes = null;
        try
        {
            if (!_samples.MoveNext())
            {
                Lose(index, "the capture file lists no such sample" +
                    (_file!.StoppedBecause is { } why ? $": {why}" : ""));
                return null;
            }
            CaptureSample sample = _samples.Current;
            // A negative readerLength skips the length check and matches by order alone.
            if (readerLength >= 0)
            {
                // With four-byte NAL lengths the Annex-B form is exactly as long as the stored sample.
                bytes = _file!.NalLengthSize == 4
                    ? (sample.Size, sample.Size + _setsBytes)
                    : _file.ReaderLengths(sample);
            }
            // The reader may or may not have prefixed the parameter sets, so either length counts
            // as a match.
            if (readerLength >= 0 && readerLength != bytes?.Bare && readerLength != bytes?.WithSets)
            {
                Lose(index, $"the reader handed it over as {readerLength} bytes, " +
                    $"the capture file's sample {sample.Index} is " +
                    (bytes is { } b ? $"{b.Bare} ({b.WithSets} with its parameter sets)" : "not whole"));
                return null;
            }
            FromFile++;
            if (readerMark is { } flagged && flagged != sample.IsSync)
            {
                if (sample.IsSync) Marked++; else Unmarked++;
                // Only the first few indices are kept for the log; the counts keep going.
                if (_changedAt.Count < Named) _changedAt.Add(index);
            }
            return sample.IsSync;
        }
        catch (Exception failed)
        {
            // Any failure loses the match for good, and all later calls return null.
            Lose(index, $"the capture file could not be read on ({failed.Message})");
            return null;
        }
    }

    private void Lose(long index, string why)
    {
        _lostAt = index;
        _lostBecause = why;
    }

    /// <summary>What the comparison found, for a host's logs, or null where there is nothing to say.</summary>
    public string? Describe()
    {
        if (_unreadable is not null)
        {
            return "the merge kept the reader's keyframe marks: the capture file's own could not be read (" +
                _unreadable + ")";
        }
        // Zero with FromFile > 0 means every compared mark agreed.
        long changed = Unmarked + Marked;
        string? merge = changed <= 0
            ? FromFile > 0
                ? $"the merge gave the reader's first {FromFile} samples the capture file's keyframe marks " +
                    "(the reader's were the same)"
                : null
            : "the merge gave the reader's samples the capture file's keyframe marks, not the reader's: " +
                $"the reader marked {Unmarked} that the file does not and left {Marked} of the file's unmarked " +
                $"(sample{(changed == 1 ? "" : "s")} {string.Join(", ", _changedAt)}" +
                $"{(changed > _changedAt.Count ? ", ..." : "")})";
        if (_lostBecause is null)
        {
            // When everything agreed and nothing was lost, there is nothing worth logging.
            return changed > 0 ? merge : null;
        }
        return merge is not null
            ? $"{merge}; from the reader's sample {_lostAt} on its own marks were kept: {_lostBecause}"
            : $"the merge kept the reader's keyframe marks from sample {_lostAt} on: {_lostBecause}";
    }

    public void Dispose()
    {
        // The enumerator is disposed before the file it reads from.
        _samples?.Dispose();
        _file?.Dispose();
    }
}
