namespace VelviRo.Platform.Windows;

/// <summary>
/// One top-level window: the handle, the process that owns it, the title the
/// window carries, where it sits in the desktop's Z-order (0 is nearest the
/// user), whether it is visible, minimized, cloaked, owned or floating, and the
/// window's class when it is known.
///
/// <para>Everything after the Z-order defaults, so a caller that has only learned
/// the handle, the process id, the title and the order can build the record
/// without the rest.</para>
///
/// <para>As a record, equality, the hash code and <see cref="ToString"/> cover
/// every field.</para>
/// </summary>
public sealed record TopLevelWindow(
    nint Handle,
    int Pid,
    string Title,
    int ZOrder,
    bool Visible = true,
    bool Minimized = false,
    bool Cloaked = false,
    bool Owned = false,
    bool Floating = false,
    string? ClassName = null);
