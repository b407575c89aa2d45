/*
 * Bit flags for hotkey modifiers, combined with OR; for example Ctrl|Shift is 6.
 */
using System;

namespace VelviRo.Core.Models;

[Flags]
public enum ModifierKeys
{
    None = 0,
    Alt = 1,
    Ctrl = 2,
    Shift = 4,
    Win = 8,
}
