using System.IO.Compression;

namespace VelviRo.Core.Utilities;

/// <summary>
/// Just enough PNG codec to write a rendered RGBA frame out, and to read an image's size
/// without decoding it.
///
/// The output is always 8-bit RGBA with a filter of "Up" on every row, which avoids the
/// cost of an adaptive filter search.
/// </summary>
public static partial class PngCodec
{
    private static ReadOnlySpan<byte> Signature => new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 };

    /// <summary>
    /// Encode a packed RGBA buffer (row-major, 4 bytes per pixel, no padding).
    /// </summary>
    public static byte[] EncodeRgba(ReadOnlySpan<byte> rgba, int width, int height)
    {
        if (width <= 0 || height <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Image dimensions must be positive.");
        }
        // The long cast keeps width * height * 4 from overflowing int before the comparison; e.g.
        // 40000 x 40000 x 4 is 6.4e9 bytes.
        if (rgba.Length != (long)width * height * 4)
        {
            throw new ArgumentException($"Expected {(long)width * height * 4} bytes of RGBA data, got {rgba.Length}.", nameof(rgba));
        }

        int rowBytes = width * 4;

        // Raw image data with a filter-type byte prepended to every row, per PNG.
        // "Up" filter (type 2): each byte is stored as the difference from the byte
        // directly above it. The first row has nothing above it and is stored as is.
        byte[] raw = new byte[height * (rowBytes + 1)];
        for (int y = 0; y < height; y++)
        {
            int dst = y * (rowBytes + 1);
            raw[dst] = 2; // filter type: Up
            var row = rgba.Slice(y * rowBytes, rowBytes);
            // Row 0 gets an empty span and never indexes it, because the ternary below only reads
            // above[x] when y > 0.
            var above = y > 0 ? rgba.Slice((y - 1) * rowBytes, rowBytes) : [];
            for (int x = 0; x < rowBytes; x++)
            {
                byte up = y > 0 ? above[x] : (byte)0;
                // Byte subtraction wraps mod 256, as the Up filter requires: 5 - 200 stores 61,
                // and a decoder adds 200 back to get 5.
                raw[dst + 1 + x] = (byte)(row[x] - up);
            }
        }

        byte[] compressed;
        using (var deflated = new MemoryStream())
        {
            // leaveOpen keeps deflated usable after disposal; the zlib stream has to be disposed first
            // so its final block and Adler-32 trailer get flushed before ToArray.
            using (var zlib = new ZLibStream(deflated, CompressionLevel.Optimal, leaveOpen: true))
            {
                zlib.Write(raw, 0, raw.Length);
            }

            compressed = deflated.ToArray();
        }

        using var png = new MemoryStream();
        png.Write(Signature);

        var ihdr = new byte[13];
        WriteBigEndian(ihdr, 0, width);
        WriteBigEndian(ihdr, 4, height);
        ihdr[8] = 8;   // bit depth
        ihdr[9] = 6;   // colour type: truecolour with alpha (RGBA)
        ihdr[10] = 0;  // compression method: deflate
        // Filter method 0 is the only one PNG defines; the per-row filter type byte is what picks
        // "Up".
        ihdr[11] = 0;  // filter method: adaptive
        ihdr[12] = 0;  // interlace: none
        WriteChunk(png, "IHDR", ihdr);
        WriteChunk(png, "IDAT", compressed);
        // IEND carries no data, but WriteChunk still writes its length and CRC.
        WriteChunk(png, "IEND", Array.Empty<byte>());
        return png.ToArray();
    }

    /// <summary>
    /// Cheap check that a byte buffer is a PNG at all.
    /// </summary>
    public static bool IsPng(ReadOnlySpan<byte> data)
        => data.Length >= 8 && data[..8].SequenceEqual(Signature);

    /// <summary>
    /// Read the size from a PNG's IHDR chunk without decoding the image.
    /// </summary>
    public static bool TryReadSize(ReadOnlySpan<byte> png, out int width, out int height)
    {
        width = 0;
        height = 0;
        // 24 bytes reach the end of the IHDR height field (8 signature + 4 length + 4 tag + 4
        // width + 4 height).
        if (!IsPng(png) || png.Length < 24)
        {
            return false;
        }

        // Signature is 8 bytes, then a 4-byte length, then the "IHDR" tag, then data.
        if (png[12] != 'I' || png[13] != 'H' || png[14] != 'D' || png[15] != 'R')
        {
            return false;
        }

        width = ReadBigEndian(png, 16);
        height = ReadBigEndian(png, 20);
        // A set top bit makes ReadBigEndian go negative, so widths or heights over int.MaxValue
        // are rejected here.
        return width > 0 && height > 0;
    }

    /// <summary>Writes one chunk: big-endian data length, type tag, data, then the CRC of tag and data.</summary>
    private static void WriteChunk(Stream png, string type, byte[] data)
    {
        Span<byte> word = stackalloc byte[4];
        WriteBigEndian(word, 0, data.Length);
        png.Write(word);
        var tag = System.Text.Encoding.ASCII.GetBytes(type);
        png.Write(tag);
        png.Write(data);
        WriteBigEndian(word, 0, unchecked((int)Crc32.Compute(tag, data)));
        png.Write(word);
    }

    private static void WriteBigEndian(Span<byte> buffer, int offset, int value)
    {
        buffer[offset] = (byte)((value >> 24) & 0xFF);
        buffer[offset + 1] = (byte)((value >> 16) & 0xFF);
        buffer[offset + 2] = (byte)((value >> 8) & 0xFF);
        buffer[offset + 3] = (byte)(value & 0xFF);
    }

    private static int ReadBigEndian(ReadOnlySpan<byte> buffer, int offset)
        => (buffer[offset] << 24) | (buffer[offset + 1] << 16) | (buffer[offset + 2] << 8) | buffer[offset + 3];

    /// <summary>CRC-32 (the PNG/zip polynomial), table-driven.</summary>
    private static class Crc32
    {
        private static readonly uint[] Table = BuildTable();

        /// <summary>
        /// Two spans let a chunk's CRC cover its type tag and data without concatenating them
        /// first.
        /// </summary>
        public static uint Compute(ReadOnlySpan<byte> first, ReadOnlySpan<byte> second)
        {
            uint crc = 0xFFFF_FFFFu;
            foreach (byte b in first)
            {
                crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            foreach (byte b in second)
            {
                crc = Table[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            return crc ^ 0xFFFF_FFFFu;
        }

        private static uint[] BuildTable()
        {
            var table = new uint[256];
            for (uint n = 0; n < 256; n++)
            {
                uint c = n;
                for (int k = 0; k < 8; k++)
                {
                    // 0xEDB88320 is the bit-reversed CRC-32 polynomial, which suits this
                    // right-shifting, least-significant-bit-first loop.
                    c = (c & 1) != 0 ? 0xEDB8_8320u ^ (c >> 1) : c >> 1;
                }
                table[n] = c;
            }
            return table;
        }
    }
}
