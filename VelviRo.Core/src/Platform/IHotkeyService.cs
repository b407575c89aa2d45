/*
 * Hotkey contract keyed by a string id. It raises press events, reports whether an AltGr sibling
 * was skipped, and signals when those skips change.
 */
using System;

namespace VelviRo.Core.Platform;

public interface IHotkeyService : IDisposable
{
    event EventHandler<HotkeyPressedEventArgs> HotkeyPressed;

    bool RegisterHotkey(HotkeyRegistration registration);

    bool UnregisterHotkey(string id);

    void UnregisterAll();

    bool IsAltGrSiblingSkipped(string id);

    event EventHandler AltGrSiblingsChanged;
}
