/*
 * Turns what is known about the foreground thread and the paste target into short log strings.
 * Describe gives the focused control's class, whether there is a caret, and the strongest reason
 * to doubt the keystroke lands. PasteTarget names the target from the best identifier available
 * and formats exceptions.
 */
using System;

namespace VelviRo.Platform.Windows;

/// What the paste key can actually reach, from the GUI thread info of the foreground thread.
/// The label is the focused control's window class, which names what the key is typed into,
/// not just whether one is there.
public static class PasteFocus
{
    /// GUI_INMOVESIZE: a window is being moved or resized.
    public const uint GUI_INMOVESIZE = 0x02;

    /// GUI_INMENUMODE | GUI_POPUPMENUMODE: a menu is open on this thread.
    public const uint GUI_INMENUMODE = 0x04, GUI_POPUPMENUMODE = 0x10;

    /// <summary>
    /// Used when the thread info cannot be read: the reason goes into Focus, Caret is "unknown",
    /// and no doubt is raised.
    /// </summary>
    public static Reading Unknown(string why) => new("unknown (" + why + ")", "unknown", null);

    /// <summary>
    /// Doubt is chosen in this order: a menu, then a move or resize, then no focus, else null. For
    /// example, flags 0x14 report a menu even if the move bit is also set.
    /// </summary>
    public static Reading Describe(uint flags, bool hasFocus, string? focusClass, bool hasCaret)
    {
        // A focused control whose class name comes back empty is reported as unknown rather than
        // as no focus.
        var focus = hasFocus
            ? string.IsNullOrEmpty(focusClass) ? "unknown (class name unreadable)" : focusClass!
            : "none";
        var caret = hasCaret ? "yes" : "no";
        // A menu is the stronger of the two when both are set.
        var doubt = (flags & (GUI_INMENUMODE | GUI_POPUPMENUMODE)) != 0
            ? "a menu is open"
            : (flags & GUI_INMOVESIZE) != 0
                ? "a window is being moved or resized"
                : !hasFocus
                    ? "no focused text control"
                    : null;
        return new(focus, caret, doubt);
    }

    public readonly record struct Reading(string Focus, string Caret, string? Doubt);
}

/// How a paste names where it was going, even when the foreground process name is empty.
public static class PasteTarget
{
    /// <summary>
    /// Falls back in this order: process name, then pid, then window handle. For example, an empty
    /// name with pid 0 and window 0x1A2B gives "window 0x1A2B (process unknown)".
    /// </summary>
    public static string Label(string? processName, nint window, uint pid)
    {
        if (!string.IsNullOrWhiteSpace(processName)) return processName!;
        if (pid != 0) return $"pid {pid} (process name unreadable)";
        return window == 0 ? "no foreground window" : $"window 0x{window:X} (process unknown)";
    }

    /// The exception's type name, followed by its message when it has one.
    public static string Why(Exception ex)
        => string.IsNullOrWhiteSpace(ex.Message)
            ? ex.GetType().Name : $"{ex.GetType().Name}: {ex.Message}";
}
