/*
 * Sorts a clipboard reader's process id into unknown, this process, one of the paste's foreground
 * processes, or some other process; the checks run in that order.
 */
using System.Collections.Generic;
using System.Linq;

namespace VelviRo.Platform.Windows;

/// Which process an observed read of the clipboard belongs to.
public static class PasteReaders
{
    public enum Reader { Unknown, Target, Self, Other }

    /// <paramref name="readerPid"/> is the process that read the clipboard, or <c>0</c> when
    /// unreadable. <paramref name="targetPids"/> is every process that was in the foreground over the paste
    /// window.
    public static Reader Classify(uint readerPid, IReadOnlyCollection<uint> targetPids, uint selfPid)
    {
        if (readerPid == 0) return Reader.Unknown;
        // Self is checked before the target list, so this process is classed as Self even when it
        // appears among the foreground processes.
        if (readerPid == selfPid) return Reader.Self;
        // Zero entries in the foreground list never match a reader.
        if (targetPids.Any(pid => pid != 0 && pid == readerPid)) return Reader.Target;
        return Reader.Other;
    }
}
