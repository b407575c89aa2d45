using System.Buffers.Binary;
using System.Linq;
using System.Numerics;
using System.Text;

namespace VelviRo.Core.Audio;

/// <summary>
/// Reads the video samples of a fragmented MP4 capture file straight from its boxes
/// (ISO/IEC 14496-12), independently of the capture reader.
/// </summary>
/// <remarks>
/// Box sizes are validated against the file and against the box that holds them, before any
/// allocation; fragments and samples are bounded by the file's own length; <see cref="ToAnnexB"/>
/// rejects what a damaged length prefix can aim at.
/// </remarks>
public sealed partial class CaptureFileVideo : IDisposable
{
    /// <summary>
    /// Sample flags bit 16 is sample_is_non_sync_sample; a sample counts as a keyframe only when it
    /// is clear.
    /// </summary>
    private const uint NonSyncSample = 0x0001_0000;

    /// <summary>
    /// The largest fragment header (moof) read into memory; a larger one ends the enumeration.
    /// </summary>
    private const long MaxHeaderBoxBytes = 64L * 1024 * 1024;
    /// <summary>
    /// Every Read seeks this shared stream, so the reader is not safe to use from two threads at
    /// once.
    /// </summary>
    private readonly Stream _file;
    private readonly bool _leaveOpen;
    private readonly long _length;
    private readonly long _fragmentsAt;
    private readonly uint _trackId;
    /// <summary>
    /// Per-track defaults from the movie extends box (trex), used where neither tfhd nor trun gives
    /// a duration, size or flags.
    /// </summary>
    private readonly Dictionary<uint, (uint Duration, uint Size, uint Flags)> _trex;

    /// <summary>The track's timescale, in units per second.</summary>
    public uint Timescale { get; }

    /// <summary>The type of the track's first sample entry, such as "avc1" or "hvc1".</summary>
    public string Codec { get; }

    /// <summary>The byte width of the NAL unit lengths the samples carry.</summary>
    public int NalLengthSize { get; }

    /// <summary>The codec configuration's parameter sets (SPS/PPS, and VPS for hvc1).</summary>
    public IReadOnlyList<byte[]> ParameterSets { get; }

    /// <summary>
    /// Why the enumeration ended early, or null when it covered the file to its end.
    /// </summary>
    public string? StoppedBecause { get; private set; }

    /// <summary>
    /// Reads the movie box: the video track's id, timescale, codec and parameter sets, and the
    /// trex defaults. Fragments start after the movie box.
    /// </summary>
    private CaptureFileVideo(Stream file, bool leaveOpen)
    {
        _file = file;
        _leaveOpen = leaveOpen;
        _length = file.Length;
        _trex = new();
        long pos = 0;
        while (true)
        {
            if (!TryTopBox(pos, out long size, out string type, out int header, out string? why))
                throw new InvalidDataException(why ?? "the file holds no moov box");
            if (type != "moov")
            {
                pos += size;
                continue;
            }
            if (size > MaxHeaderBoxBytes)
                throw new InvalidDataException($"the moov box at byte {pos} declares {size} bytes");
            byte[] moov = Read(pos, (int)size);
            (uint Id, uint Timescale, string Codec, int NalSize, List<byte[]> ParameterSets, long Pictures)? track = null;
            foreach ((int child, int childSize, string childType, int childHeader) in Children(moov, header, moov.Length))
            {
                if (childType == "trak" && track is null)
                    track = VideoTrack(moov, child + childHeader, child + childSize);
                if (childType != "mvex")
                    continue;
                foreach ((int trex, _, string trexType, int trexHeader) in Children(moov, child + childHeader, child + childSize))
                {
                    // trex: version and flags, track id, default description index, then the
                    // default duration, size and flags.
                    int at = trex + trexHeader;
                    if (trexType == "trex")
                        _trex[BE32(moov, at + 4)] = (BE32(moov, at + 12), BE32(moov, at + 16), BE32(moov, at + 20));
                }
            }
            if (track is not { } video)
                throw new InvalidDataException("the moov box holds no video track");
            (_trackId, Timescale, Codec, NalLengthSize, var sets, _) = video;
            ParameterSets = sets;
            _fragmentsAt = pos + size;
            return;
        }
    }

    /// <summary>Opens a capture file and reads its codec and its fragments, without keeping the
    /// pictures in memory.</summary>
    /// <remarks>Other processes may go on reading, writing or deleting the file meanwhile.</remarks>
    public static CaptureFileVideo Open(string path)
    {
        // Sharing write and delete lets a recorder keep appending while this reads; _length is
        // taken once, so bytes written later are not seen.
        var stream = new FileStream(path, FileMode.Open, FileAccess.Read,
            FileShare.Read | FileShare.Write | FileShare.Delete, 65536);
        try
        {
            return new CaptureFileVideo(stream, leaveOpen: false);
        }
        catch
        {
            // The constructor failed and nobody else holds the stream, so it is closed here before
            // rethrowing.
            stream.Dispose();
            throw;
        }
    }

    /// <summary>Reads a capture file from a stream the caller already holds; kept by the caller.</summary>
    public static CaptureFileVideo Open(Stream stream, bool leaveOpen = true) =>
        new(stream, leaveOpen);

    /// <summary>The track's samples in storage order.</summary>
    /// <remarks>
    /// A box that does not fit the file, a fragment that cannot be read or a sample whose
    /// bytes are not all in the file ends the enumeration at the last clean box and leaves
    /// the reason in <see cref="StoppedBecause"/>.
    /// </remarks>
    public IEnumerable<CaptureSample> Samples()
    {
        // Each enumeration starts clean, so a reason left by an earlier pass never outlives a
        // later full read.
        StoppedBecause = null;
        long pos = _fragmentsAt;
        long index = 0;
        // Decode time carries over between fragments; a tfdt box in a fragment resets it,
        // otherwise samples continue from the previous fragment's end.
        long decode = 0;
        while (pos < _length)
        {
            if (!TryTopBox(pos, out long size, out string type, out _, out string? why))
            {
                StoppedBecause = why;
                break;
            }
            if (type == "moof")
            {
                // The moof is read whole into memory, so its size is capped before the int cast
                // and the allocation.
                if (size > MaxHeaderBoxBytes)
                {
                    StoppedBecause = $"the fragment at byte {pos} declares {size} bytes";
                    break;
                }
                // TryTopBox has already checked that size fits in the file, and the cap above
                // keeps it within int range.
                byte[] moof = Read(pos, (int)size);
                if (!TryFragment(moof, pos, ref decode, index, out List<CaptureSample>? samples, out why))
                {
                    StoppedBecause = $"the fragment at byte {pos}: {why}";
                    break;
                }
                foreach (CaptureSample sample in samples!)
                {
                    // Written as Offset > _length - Size rather than Offset + Size > _length, so a
                    // huge offset cannot overflow.
                    if (sample.Size <= 0 || sample.Offset < 0 || sample.Offset > _length - sample.Size)
                    {
                        StoppedBecause = $"sample {sample.Index}'s {sample.Size} bytes at byte {sample.Offset} " +
                            $"are not all in the file ({_length} bytes)";
                        // Samples before this one have already been yielded; the caller sees the
                        // stream end and reads the reason from StoppedBecause.
                        yield break;
                    }
                    yield return sample;
                }
                // Indices count only this track's samples, so they keep running across fragments.
                index += samples.Count;
            }
            // A box other than moof, such as mdat, is skipped by its size without being read.
            pos += size;
        }
    }

    /// <summary>The sample's bytes exactly as stored: length-prefixed NAL units, its own layout.</summary>
    public byte[] ReadRaw(CaptureSample sample) => Read(sample.Offset, sample.Size);

    /// <summary>The sample converted to Annex-B start-code framing, or null where <see cref="ToAnnexB"/> refuses it.</summary>
    /// <remarks>A sync sample carries the codec configuration's parameter sets ahead of its own NALs.</remarks>
    public byte[]? ReadAnnexB(CaptureSample sample) =>
        ToAnnexB(ReadRaw(sample), NalLengthSize, sample.IsSync ? ParameterSets : null);

    /// <summary>
    /// The sample's Annex-B length without and with the parameter sets, or null where
    /// <see cref="ToAnnexB"/> refuses the sample.
    /// </summary>
    public (long Bare, long WithSets)? ReaderLengths(CaptureSample sample)
    {
        // Lengths are measured without the sets, and the sets' cost is added on top, so both
        // framings compare against one conversion.
        if (ToAnnexB(ReadRaw(sample), NalLengthSize, parameterSets: null) is not { } annexB)
        {
            return null;
        }
        // Each set costs a three-byte start code plus its bytes, matching the preface ToAnnexB
        // writes.
        long sets = ParameterSets.Sum(set => (long)(3 + set.Length));
        return (annexB.Length, annexB.Length + sets);
    }

    /// <summary>
    /// Converts a length-prefixed sample to Annex-B, prefixing the parameter sets, or null
    /// where the layout cannot hold it: a NAL-length size outside 1/2/4, a NAL that does
    /// not fit its sample, a sample without any NAL, or a result too large for an array.
    /// </summary>
    public static byte[]? ToAnnexB(ReadOnlySpan<byte> sample, int nalLengthSize,
        IReadOnlyList<byte[]>? parameterSets)
    {
        // Three-byte NAL lengths are refused as well, even though avcC can declare them.
        if (nalLengthSize is not (1 or 2 or 4))
        {
            return null;
        }
        long bytes = 0;
        int nals = 0;
        // The first pass only validates and measures, so the array is sized exactly and nothing is
        // allocated for a damaged sample.
        for (int pos = 0; pos < sample.Length;)
        {
            if (sample.Length - pos < nalLengthSize)
            {
                return null;
            }
            long length = NalLength(sample, pos, nalLengthSize);
            pos += nalLengthSize;
            // A zero-length NAL is refused too; without that check, a run of zero prefixes would
            // pass as valid NALs.
            if (length <= 0 || length > sample.Length - pos)
            {
                return null;
            }
            pos += (int)length;
            // Each NAL gets a four-byte start code in place of its prefix. For example, a 2-byte
            // prefix on a 10-byte NAL becomes 14 bytes.
            bytes += 4 + length;
            nals++;
        }
        if (nals == 0)
        {
            return null;
        }
        int preface = 0;
        if (parameterSets is not null)
        {
            foreach (byte[] set in parameterSets)
            {
                preface += 3 + set.Length;
            }
        }
        // Comparing in long arithmetic keeps an oversized result from wrapping the int array
        // length.
        if (preface + bytes > int.MaxValue)
        {
            return null;
        }
        var annexB = new byte[preface + bytes];
        int at = 0;
        if (parameterSets is not null)
        {
            foreach (byte[] set in parameterSets)
            {
                // The new array is zero-filled, so setting byte 2 alone writes the three-byte
                // start code 00 00 01.
                annexB[at + 2] = 1;
                at += 3;
                set.CopyTo(annexB, at);
                at += set.Length;
            }
        }
        for (int pos = 0; pos < sample.Length;)
        {
            // The first pass has proven every length and bound, so this pass copies without
            // checking again.
            int length = (int)NalLength(sample, pos, nalLengthSize);
            pos += nalLengthSize;
            // Sample NALs use the four-byte start code 00 00 00 01.
            annexB[at + 3] = 1;
            at += 4;
            sample.Slice(pos, length).CopyTo(annexB.AsSpan(at));
            at += length;
            pos += length;
        }
        return annexB;
    }

    /// <summary>A media time in 100-nanosecond ticks.</summary>
    public long ToTicks(long time) => (long)((Int128)time * 10_000_000 / Timescale);

    public void Dispose()
    {
        if (!_leaveOpen)
        {
            _file.Dispose();
        }
    }

    /// <summary>Reads one fragment's track fragments (traf) by the 14496-12 run syntax.</summary>
    private bool TryFragment(byte[] moof, long moofStart, ref long decode, long firstIndex,
        out List<CaptureSample>? samples, out string? problem)
    {
        samples = new List<CaptureSample>();
        problem = null;
        try
        {
            // Without a base offset, the data of each traf after the first follows on from where
            // the previous traf's runs ended.
            long runCursor = moofStart;
            foreach ((int moofPos, int moofSize, string moofType, int moofHeader) in Children(moof, HeaderOf(moof), moof.Length))
            {
                if (moofType != "traf")
                {
                    continue;
                }
                int holder = moofPos + moofSize;
                uint tfFlags = default;
                uint trackId = default;
                long? tfDecode = null;
                long? defaultBase = null;
                uint? defaultDuration = null, defaultSize = null, defaultFlags = null;
                bool haveTfhd = false;
                foreach ((int pos, int size, string type, int header) in Children(moof, moofPos + moofHeader, holder))
                {
                    int position = pos + header;
                    if (type == "tfhd")
                    {
                        // Only the low 24 bits are flags; the top byte is the version.
                        tfFlags = BE32(moof, position) & 0xFFFFFF;
                        trackId = BE32(moof, position + 4);
                        position += 8;
                        if ((tfFlags & 0x1) != 0) { defaultBase = (long)BE64(moof, position); position += 8; }
                        // Flag 0x2 is the sample description index, which is skipped because
                        // nothing here uses it.
                        if ((tfFlags & 0x2) != 0) { position += 4; }
                        if ((tfFlags & 0x8) != 0) { defaultDuration = BE32(moof, position); position += 4; }
                        if ((tfFlags & 0x10) != 0) { defaultSize = BE32(moof, position); position += 4; }
                        if ((tfFlags & 0x20) != 0) { defaultFlags = BE32(moof, position); position += 4; }
                        // The fields are read before this length check; a read past the array
                        // throws ArgumentException, which the catch below turns into a problem
                        // string.
                        if (position > pos + size)
                        {
                            throw new InvalidDataException("its track fragment header (tfhd) is cut short");
                        }
                        haveTfhd = true;
                    }
                    else if (type == "tfdt")
                    {
                        // Version 1 stores a 64-bit decode time and version 0 a 32-bit one, both
                        // after the version and flags word.
                        tfDecode = moof[position] == 1 ? (long)BE64(moof, position + 4) : BE32(moof, position + 4);
                    }
                }
                if (!haveTfhd)
                {
                    throw new InvalidDataException("a track fragment without its header (tfhd)");
                }
                bool mine = trackId == _trackId;
                if (!_trex.TryGetValue(trackId, out (uint Duration, uint Size, uint Flags) trex))
                {
                    trex = default;
                }
                // Decode time is only tracked for this track; other tracks' runs are walked only
                // to move the data cursor.
                if (mine && tfDecode is { } start)
                {
                    decode = start;
                }
                // 0x020000 is default-base-is-moof. Without it and without an explicit base, the
                // first traf's data starts at the moof itself.
                long dataBase = defaultBase ?? ((tfFlags & 0x020000) != 0 ? moofStart : runCursor);
                long samplePos = dataBase;
                foreach ((int pos, int size, string type, int header) in Children(moof, moofPos + moofHeader, holder))
                {
                    if (type != "trun")
                    {
                        continue;
                    }
                    int position = pos + header;
                    int version = moof[position];
                    uint flags = BE32(moof, position) & 0xFFFFFF;
                    uint count = BE32(moof, position + 4);
                    position += 8;
                    long at = samplePos;
                    // The data offset is signed and is relative to dataBase, not to the previous
                    // run.
                    if ((flags & 0x1) != 0) { at = dataBase + (int)BE32(moof, position); position += 4; }
                    uint? first = null;
                    if ((flags & 0x4) != 0) { first = BE32(moof, position); position += 4; }
                    // Each of the four per-sample fields (0x100 to 0x800) takes 4 bytes. For
                    // example, flags 0x300 give 8 bytes per sample.
                    int perSample = 4 * BitOperations.PopCount(flags & 0xF00u);
                    int available = pos + size - position;
                    // The count is checked against the run's remaining bytes before looping. A run
                    // with no per-sample fields has no such bound, so it is capped at a million.
                    if (available < 0 || perSample > 0 && count > (uint)available / perSample
                        || perSample == 0 && count > 1_000_000)
                    {
                        throw new InvalidDataException($"a run (trun) lists {count} samples that do not fit it");
                    }
                    for (uint sample = 0; sample < count; sample++)
                    {
                        uint duration = default, sampleSize = default, flagsValue = default;
                        long compositionOffset = 0;
                        duration = defaultDuration ?? trex.Duration;
                        sampleSize = defaultSize ?? trex.Size;
                        // first_sample_flags replaces the default flags for the first sample only,
                        // and an explicit per-sample flags field still overrides it.
                        flagsValue = sample == 0 && first is { } f ? f : defaultFlags ?? trex.Flags;
                        if ((flags & 0x100) != 0) { duration = BE32(moof, position); position += 4; }
                        if ((flags & 0x200) != 0) { sampleSize = BE32(moof, position); position += 4; }
                        if ((flags & 0x400) != 0) { flagsValue = BE32(moof, position); position += 4; }
                        if ((flags & 0x800) != 0)
                        {
                            // Version 0 composition offsets are unsigned and version 1 offsets are
                            // signed.
                            compositionOffset = version == 0
                                ? BE32(moof, position)
                                : unchecked((int)BE32(moof, position));
                            position += 4;
                        }
                        if (sampleSize > int.MaxValue)
                        {
                            throw new InvalidDataException($"a sample of {sampleSize} bytes");
                        }
                        if (mine)
                        {
                            samples.Add(new CaptureSample(firstIndex + samples.Count, at, (int)sampleSize,
                                ToTicks(decode + compositionOffset),
                                ToTicks(decode + duration) - ToTicks(decode),
                                (flagsValue & NonSyncSample) == 0));
                            decode += duration;
                        }
                        // Samples of other tracks in the run still advance the data position.
                        at += sampleSize;
                    }
                    samplePos = at;
                }
                runCursor = samplePos;
            }
            return true;
        }
        catch (Exception ex) when (ex is InvalidDataException or ArgumentException or IndexOutOfRangeException)
        {
            // Reads past the moof array surface as ArgumentException or IndexOutOfRangeException;
            // both mean a child box overruns its holder.
            problem = ex is InvalidDataException failed ? failed.Message
                : "a box ends outside the box that holds it";
            // The fragment is dropped as a whole, so none of its samples are handed out.
            samples.Clear();
            return false;
        }
    }

    /// <summary>
    /// Finds the video track among a movie box's children: its id, timescale, sample entry type,
    /// NAL length size, parameter sets and sample count.
    /// </summary>
    private static (uint Id, uint Timescale, string Codec, int NalSize,
        List<byte[]> ParameterSets, long Pictures)? VideoTrack(byte[] d, int start, int end)
    {
        uint id = 0, timescale = 0;
        string? handler = null, type = null;
        int nalSize = 0;
        var sets = new List<byte[]>();
        long pictures = 0;
        foreach ((int trak, int trakSize, string trakType, int trakHeader) in Children(d, start, end))
        {
            if (trakType == "tkhd")
            {
                int at = trak + trakHeader;
                // tkhd version 1 has 64-bit creation and modification times, which moves the track
                // id from offset 8 to 16 after the version and flags word.
                id = d[at] == 1 ? BE32(d, at + 4 + 16) : BE32(d, at + 4 + 8);
            }
            if (trakType != "mdia")
            {
                continue;
            }
            foreach ((int mdia, int mdiaSize, string mdiaType, int mdiaHeader) in Children(d, trak + trakHeader, trak + trakSize))
            {
                int at = mdia + mdiaHeader;
                if (mdiaType == "mdhd")
                {
                    timescale = d[at] == 1 ? BE32(d, at + 4 + 16) : BE32(d, at + 4 + 8);
                }
                else if (mdiaType == "hdlr")
                {
                    handler = Type(d, at + 8);
                }
                // The hdlr box must come before minf inside mdia, or the track is not recognised
                // as video.
                if (mdiaType != "minf" || handler != "vide")
                {
                    continue;
                }
                foreach ((int minf, int minfSize, string minfType, int minfHeader) in Children(d, at, mdia + mdiaSize))
                {
                    if (minfType != "stbl")
                    {
                        continue;
                    }
                    foreach ((int stbl, int stblSize, string stblType, int stblHeader) in Children(d, minf + minfHeader, minf + minfSize))
                    {
                        int box = stbl + stblHeader;
                        if (stblType is "stsz" or "stz2")
                        {
                            // The sample count is the second field after the version and flags
                            // word in both stsz and stz2.
                            pictures += BE32(d, box + 8);
                        }
                        if (stblType != "stsd" || BE32(d, box + 4) == 0)
                        {
                            continue;
                        }
                        int sample = box + 8;
                        int entrySize = (int)BE32(d, sample);
                        type = Type(d, sample + 4);
                        // A visual sample entry has 78 bytes of fixed fields after its 8-byte
                        // header, so its child boxes start 86 bytes in.
                        foreach ((int config, int configSize, string configType, int configHeader) in Children(d, sample + 86, sample + entrySize))
                        {
                            int descriptor = config + configHeader;
                            if (configType == "avcC")
                            {
                                // The low two bits give lengthSizeMinusOne, so the width is 1, 2
                                // or 4; the value 2 gives 3, which ToAnnexB refuses.
                                nalSize = (d[descriptor + 4] & 3) + 1;
                                int done = descriptor + 5;
                                for (int kind = 0; kind < 2; kind++)
                                {
                                    // The SPS count is the low five bits of its byte, while the
                                    // PPS count uses its whole byte.
                                    int count = kind == 0 ? d[done] & 0x1F : d[done];
                                    done++;
                                    for (int i = 0; i < count; i++)
                                    {
                                        int length = d[done] << 8 | d[done + 1];
                                        sets.Add(d.AsSpan(done + 2, length).ToArray());
                                        done += 2 + length;
                                    }
                                }
                            }
                            else if (configType == "hvcC")
                            {
                                nalSize = (d[descriptor + 21] & 3) + 1;
                                int arrays = d[descriptor + 22];
                                int done = descriptor + 23;
                                for (int i = 0; i < arrays; i++)
                                {
                                    int unit = d[done] & 0x3F;
                                    int count = d[done + 1] << 8 | d[done + 2];
                                    done += 3;
                                    for (int n = 0; n < count; n++)
                                    {
                                        int length = d[done] << 8 | d[done + 1];
                                        // Only NAL types 32 (VPS), 33 (SPS) and 34 (PPS) are kept;
                                        // other arrays, such as SEI, are skipped.
                                        if (unit is 32 or 33 or 34)
                                        {
                                            sets.Add(d.AsSpan(done + 2, length).ToArray());
                                        }
                                        done += 2 + length;
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }
        return handler == "vide" && nalSize > 0 && type is not null
            ? (id, timescale, type, nalSize, sets, pictures)
            : null;
    }

    /// <summary>Reads one box at a file position, refusing a size that does not stay in the file.</summary>
    private bool TryTopBox(long pos, out long size, out string type, out int header, out string? problem)
    {
        size = 0; type = ""; header = 8; problem = null;
        long left = _length - pos;
        if (left < 8)
        {
            problem = $"{left} stray bytes at the end of the file";
            return false;
        }
        // Sixteen bytes covers a 64-bit size. Fewer are read near the end of the file, which the
        // size == 1 branch checks.
        byte[] start = Read(pos, (int)Math.Min(16, left));
        size = BE32(start, 0);
        type = Type(start, 4);
        if (size == 1)
        {
            if (start.Length < 16)
            {
                problem = $"the {type} box at byte {pos} is cut off in its header";
                return false;
            }
            size = (long)BE64(start, 8);
            header = 16;
        }
        else if (size == 0)
        {
            // A size of zero means the box runs to the end of the file.
            size = left;
        }
        if (size < header)
        {
            problem = $"the {type} box at byte {pos} declares {size} bytes";
            return false;
        }
        if (size > left)
        {
            problem = $"the {type} box at byte {pos} runs {size - left} bytes past the end of the file";
            return false;
        }
        return true;
    }

    /// <summary>Enumerates a box's direct children, refusing a child that runs past its holder.</summary>
    private static IEnumerable<(int Pos, int Size, string Type, int Header)> Children(byte[] d, int start, int end)
    {
        int pos = start;
        while (end - pos >= 8)
        {
            long size = BE32(d, pos);
            string type = Type(d, pos + 4);
            int header = 8;
            if (size == 1)
            {
                size = (long)BE64(d, pos + 8);
                header = 16;
            }
            else if (size == 0)
            {
                size = end - pos;
            }
            // The size is bounded by the holder before the int cast, so the cast cannot truncate.
            if (size < header || size > end - pos)
            {
                throw new InvalidDataException($"its {type} box does not fit the box that holds it");
            }
            yield return (pos, (int)size, type, header);
            pos += (int)size;
        }
    }

    /// <summary>A box's header length: 16 bytes where its size is given in 64 bits, otherwise 8.</summary>
    private static int HeaderOf(byte[] box) => BE32(box, 0) == 1 ? 16 : 8;

    private byte[] Read(long offset, int count)
    {
        var bytes = new byte[count];
        _file.Position = offset;
        _file.ReadExactly(bytes);
        return bytes;
    }

    private static long NalLength(ReadOnlySpan<byte> d, int pos, int size)
    {
        long length = 0;
        for (int i = 0; i < size; i++)
        {
            length = length << 8 | d[pos + i];
        }
        return length;
    }

    private static uint BE32(byte[] d, int i) => BinaryPrimitives.ReadUInt32BigEndian(d.AsSpan(i, 4));
    private static ulong BE64(byte[] d, int i) => BinaryPrimitives.ReadUInt64BigEndian(d.AsSpan(i, 8));
    private static string Type(byte[] d, int i) => Encoding.Latin1.GetString(d, i, 4);
}
