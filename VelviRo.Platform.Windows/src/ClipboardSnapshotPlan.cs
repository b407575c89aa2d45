/*
 * Turns the formats found on the clipboard, listed in the order the target reads them, into one
 * decision per format. Each format is kept as a raw memory block, kept as an enhanced metafile
 * handle, rebuilt from another format on restore, or skipped with a logged reason. Choose keeps
 * the input order and length, so plan index i describes input format i. CaptureOrder then picks
 * the kept entries by index, textual formats first. Label and the size, count and time limits
 * serve logging and capture of the snapshot.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelviRo.Platform.Windows;

/// What to keep of a clipboard snapshot, format by format.
public static class ClipboardSnapshotPlan
{
    public const uint CF_TEXT = 1;
    public const uint CF_BITMAP = 2;
    public const uint CF_METAFILEPICT = 3;
    public const uint CF_OEMTEXT = 7;
    public const uint CF_DIB = 8;
    public const uint CF_PALETTE = 9;
    public const uint CF_UNICODETEXT = 13;
    public const uint CF_ENHMETAFILE = 14;
    public const uint CF_HDROP = 15;
    public const uint CF_LOCALE = 16;
    public const uint CF_DIBV5 = 17;
    public const uint CF_OWNERDISPLAY = 0x0080;
    public const uint CF_DSPTEXT = 0x0081;
    public const uint CF_DSPBITMAP = 0x0082;
    public const uint CF_DSPMETAFILEPICT = 0x0083;
    public const uint CF_DSPENHMETAFILE = 0x008E;
    public const uint CF_PRIVATEFIRST = 0x0200;
    public const uint CF_PRIVATELAST = 0x02FF;
    public const uint CF_GDIOBJFIRST = 0x0300;
    public const uint CF_GDIOBJLAST = 0x03FF;
    public const uint FirstRegistered = 0xC000;

    /// <param name="Why">Why the format was not kept as a raw blob; null when it was.</param>
    public readonly record struct Choice(uint Format, string? Name, Keep How, string? Why);

    /// <paramref name="formats"/> in the order the target reads them.
    public static IReadOnlyList<Choice> Choose(IReadOnlyList<(uint Format, string? Name)> formats)
    {
        // Both flags scan the whole list before the loop, so a CF_TEXT listed ahead of
        // CF_UNICODETEXT is still planned as Rebuilt.
        var hasText = formats.Any(f => f.Format == CF_UNICODETEXT);
        var hasDib = formats.Any(f => f.Format == CF_DIB
                                    || f.Format == CF_DIBV5);

        var plan = new List<Choice>(formats.Count);
        // Becomes true only once a DIB entry has been planned as Global. The first of CF_DIB and
        // CF_DIBV5 in list order is then kept raw, and the later one is rebuilt; for example,
        // [CF_DIBV5, CF_DIB] gives Global, then Rebuilt.
        var gotDib = false;
        foreach (var (format, name) in formats)
        {
            switch (format)
            {
                case CF_TEXT:
                case CF_OEMTEXT:
                    plan.Add(hasText
                        ? new(format, name, Keep.Rebuilt, "synthesized from CF_UNICODETEXT")
                        : new(format, name, Keep.Global, null));
                    break;
                case CF_BITMAP:
                    plan.Add(hasDib
                        ? new(format, name, Keep.Rebuilt, "a bitmap handle, synthesized from CF_DIB")
                        : new(format, name, Keep.Skip, "a bitmap handle"));
                    break;
                case CF_PALETTE:
                    plan.Add(hasDib
                        ? new(format, name, Keep.Rebuilt, "a palette handle, synthesized from CF_DIB")
                        : new(format, name, Keep.Skip, "a palette handle"));
                    break;
                case CF_METAFILEPICT:
                    plan.Add(new(format, name, Keep.Rebuilt,
                        "holds a metafile handle, synthesized from CF_ENHMETAFILE"));
                    break;
                case CF_ENHMETAFILE:
                    plan.Add(new(format, name, Keep.EnhancedMetafile, null));
                    break;
                case CF_DIB:
                case CF_DIBV5:
                    plan.Add(gotDib
                        ? new(format, name, Keep.Rebuilt, "synthesized from the other DIB format")
                        : new(format, name, Keep.Global, null));
                    break;
                // A zero format id is skipped before any range case can see it.
                case 0:
                    plan.Add(new(format, name, Keep.Skip, "not a clipboard format"));
                    break;
                case CF_OWNERDISPLAY or CF_DSPBITMAP or CF_DSPMETAFILEPICT
                     or CF_DSPENHMETAFILE:
                    plan.Add(new(format, name, Keep.Skip, "owner-drawn or a handle"));
                    break;
                case CF_DSPTEXT:
                    plan.Add(new(format, name, Keep.Global, null));
                    break;
                // Range cases are tested after every exact format above, so the exact constants
                // take priority.
                case >= CF_PRIVATEFIRST and <= CF_PRIVATELAST:
                    plan.Add(new(format, name, Keep.Skip, "private to its owner"));
                    break;
                case >= CF_GDIOBJFIRST and <= CF_GDIOBJLAST:
                    plan.Add(new(format, name, Keep.Skip, "a GDI object"));
                    break;
                // The guarded registered-format cases must stay ahead of the unguarded one below,
                // because the switch takes the first case that matches.
                case >= FirstRegistered
                     when IsOleBookkeeping(name):
                    plan.Add(new(format, name, Keep.Skip,
                        "OLE bookkeeping for a data object that will be gone"));
                    break;
                case >= FirstRegistered
                     when IsOleEmbedding(name):
                    plan.Add(new(format, name, Keep.Skip,
                        "an OLE embedding of the whole source document, rendered on request"));
                    break;
                case >= FirstRegistered:
                    plan.Add(new(format, name, Keep.Global, null));
                    break;
                // Catches the standard formats from 1 to 17 that have no case of their own, such
                // as CF_UNICODETEXT, CF_HDROP and CF_LOCALE.
                case <= CF_DIBV5:
                    plan.Add(new(format, name, Keep.Global, null));
                    break;
                // Reaches ids between the known ranges, for example 18 to 0x7F, 0x84 to 0x8D and
                // 0x400 to 0xBFFF.
                default:
                    plan.Add(new(format, name, Keep.Skip, "not a known clipboard format"));
                    break;
            }
            // Reads the entry just added, so a DIB that was itself planned as Rebuilt never sets
            // the flag.
            if (format is CF_DIB or CF_DIBV5
                && plan[^1].How is Keep.Global)
                gotDib = true;
        }
        return plan;
    }

    /// Readable name of a clipboard format for the log.
    public static string Label(uint format, string? name) => format switch
    {
        CF_TEXT => "CF_TEXT",
        CF_BITMAP => "CF_BITMAP",
        CF_METAFILEPICT => "CF_METAFILEPICT",
        CF_OEMTEXT => "CF_OEMTEXT",
        CF_DIB => "CF_DIB",
        CF_PALETTE => "CF_PALETTE",
        CF_UNICODETEXT => "CF_UNICODETEXT",
        CF_ENHMETAFILE => "CF_ENHMETAFILE",
        CF_HDROP => "CF_HDROP",
        CF_LOCALE => "CF_LOCALE",
        CF_DIBV5 => "CF_DIBV5",
        _ => name is { Length: > 0 } ? $"\"{name}\"" : $"format {format}",
    };

    /// <summary>Largest total a snapshot may reach is 128 MiB. A single format is capped at half
    /// of that.</summary>
    public const long MaxFormatBytes = 64L << 20;

    /// <summary>
    /// 128L &lt;&lt; 20 is 134,217,728 bytes.
    /// </summary>
    public const long MaxTotalBytes = 128L << 20;
    public const int MaxFormats = 64;
    public static readonly TimeSpan MaxCaptureTime = TimeSpan.FromMilliseconds(500);

    public enum Keep
    {
        /// <summary>A plain memory block: the value can be passed on later.</summary>
        Global,

        /// <summary>An enhanced metafile stays a handle.</summary>
        EnhancedMetafile,

        /// <summary>Not kept as read; put back by synthesizing it from another format.</summary>
        Rebuilt,
        /// <summary>
        /// Every Skip choice made by Choose carries a reason in Why; CaptureOrder passes over Skip
        /// and Rebuilt entries alike.
        /// </summary>
        Skip,
    }

    /// <summary>
    /// Names are compared case-insensitively. A null name matches neither name, so an unnamed
    /// registered format falls through to Global.
    /// </summary>
    private static bool IsOleBookkeeping(string? name)
        => string.Equals(name, "Ole Private Data", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "DataObject", StringComparison.OrdinalIgnoreCase);

    private static bool IsOleEmbedding(string? name)
        => string.Equals(name, "Embed Source", StringComparison.OrdinalIgnoreCase)
        || string.Equals(name, "Embedded Object", StringComparison.OrdinalIgnoreCase);

    /// <summary>What order to capture a plan's kept formats in: textual formats first, the rest
    /// after, each group in plan order.</summary>
    public static IReadOnlyList<int> CaptureOrder(IReadOnlyList<Choice> plan)
    {
        // textual collects the textual indices and rest every other kept index; rest is appended
        // at the end. For example, [CF_DIB Global, CF_UNICODETEXT Global, CF_BITMAP Rebuilt,
        // CF_HDROP Global] gives [1, 3, 0].
        var textual = new List<int>();
        var rest = new List<int>();
        for (var i = 0; i < plan.Count; i++)
        {
            // Only entries whose data is read as it stands are captured; rebuilt and skipped ones
            // yield no index.
            if (plan[i].How is not (Keep.Global or Keep.EnhancedMetafile)) continue;
            (plan[i].Format is CF_TEXT or CF_OEMTEXT
                or CF_UNICODETEXT or CF_HDROP
                or CF_LOCALE ? textual : rest).Add(i);
        }
        textual.AddRange(rest);
        return textual;
    }
}
