namespace VelviRo.Core.Audio;

/// <summary>Where a fitted picture lies in the output frame; the rest is black.</summary>
public readonly record struct FitRect(int X, int Y, int Width, int Height)
{
    /// <summary>Whether the picture covers the whole <paramref name="width"/>x<paramref name="height"/> frame.</summary>
    public bool Fills(int width, int height) => X == 0 && Y == 0 && Width == width && Height == height;
}

/// <summary>
/// The source pixel each output pixel of a fitted frame takes, worked out once for one source size:
/// nearest-pixel scaling into <see cref="Rect"/>.
/// </summary>
public sealed class FitPlan
{
    private FitPlan(int sourceWidth, int sourceHeight, int outputWidth, int outputHeight, FitRect rect, int[] columns, int[] rows)
    {
        SourceWidth = sourceWidth; SourceHeight = sourceHeight;
        OutputWidth = outputWidth; OutputHeight = outputHeight;
        Rect = rect; Columns = columns; Rows = rows;
    }

    public int SourceWidth { get; }
    public int SourceHeight { get; }
    public int OutputWidth { get; }
    public int OutputHeight { get; }
    public FitRect Rect { get; }
    /// <summary>For each column of the rectangle, the source column.</summary>
    public int[] Columns { get; }
    /// <summary>For each row of the rectangle, the source row.</summary>
    public int[] Rows { get; }

    public bool IsFor(int sourceWidth, int sourceHeight) => SourceWidth == sourceWidth && SourceHeight == sourceHeight;

    public static FitPlan For(int sourceWidth, int sourceHeight, int outputWidth, int outputHeight)
    {
        var rect = VideoFrameFit.Fit(sourceWidth, sourceHeight, outputWidth, outputHeight);
        var columns = new int[rect.Width];
        for (int x = 0; x < columns.Length; x++) columns[x] = Math.Min(sourceWidth - 1, (int)((long)x * sourceWidth / rect.Width));
        var rows = new int[rect.Height];
        for (int y = 0; y < rows.Length; y++) rows[y] = Math.Min(sourceHeight - 1, (int)((long)y * sourceHeight / rect.Height));
        return new FitPlan(sourceWidth, sourceHeight, outputWidth, outputHeight, rect, columns, rows);
    }
}

/// <summary>
/// How a captured frame is turned into the fixed-size output when the screen's size may have
/// changed since the capture began.
/// </summary>
public static class VideoFrameFit
{
    /// <summary>
    /// The copy path for a frame whose content is <paramref name="liveWidth"/>x<paramref name="liveHeight"/>
    /// in a texture of <paramref name="textureWidth"/>x<paramref name="textureHeight"/>, for a capture
    /// that started at <paramref name="startWidth"/>x<paramref name="startHeight"/> (even-rounded):
    /// as started when the content is that size and the texture holds it, fitted when other content
    /// lies wholly in the texture, and skipped when there is no picture to take.
    /// </summary>
    public static FrameUse Classify(int liveWidth, int liveHeight, int textureWidth, int textureHeight, int startWidth, int startHeight)
    {
        if (liveWidth < 2 || liveHeight < 2 || textureWidth < liveWidth || textureHeight < liveHeight) return FrameUse.Skip;
        if ((liveWidth & ~1) == startWidth && (liveHeight & ~1) == startHeight) return FrameUse.AsStarted;
        return FrameUse.Fit;
    }

    /// <summary>The largest rectangle of the source's shape that fits the output, centred, on even pixels.</summary>
    public static FitRect Fit(int sourceWidth, int sourceHeight, int outputWidth, int outputHeight)
    {
        double scale = Math.Min((double)outputWidth / sourceWidth, (double)outputHeight / sourceHeight);
        int w = Math.Clamp((int)Math.Round(sourceWidth * scale) & ~1, 2, outputWidth);
        int h = Math.Clamp((int)Math.Round(sourceHeight * scale) & ~1, 2, outputHeight);
        return new FitRect(((outputWidth - w) / 2) & ~1, ((outputHeight - h) / 2) & ~1, w, h);
    }

    /// <summary>Draws a BGRA source into the BGRA output by the plan, black around the picture, alpha 255.</summary>
    public static unsafe void Render(byte* source, int sourceRowPitch, FitPlan plan, byte* output)
    {
        int width = plan.OutputWidth;
        var rect = plan.Rect;
        for (int y = 0; y < plan.OutputHeight; y++)
        {
            uint* row = (uint*)(output + (long)y * width * 4);
            int ry = y - rect.Y;
            if (ry < 0 || ry >= rect.Height) { new Span<uint>(row, width).Fill(0xFF000000); continue; }
            uint* src = (uint*)(source + (long)plan.Rows[ry] * sourceRowPitch);
            for (int x = 0; x < width; x++)
            {
                int rx = x - rect.X;
                row[x] = rx < 0 || rx >= rect.Width ? 0xFF000000 : src[plan.Columns[rx]] | 0xFF000000;
            }
        }
    }
}
