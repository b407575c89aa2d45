using System;
using System.Collections.Generic;
using VelviRo.Core.Platform;

namespace VelviRo.Core.Models;

/// <summary>
/// Decides whether an AltGr key combination types a character on any installed
/// keyboard layout, so such a combination is not used as a shortcut. Whether
/// it does is per layout, so every installed layout is asked.
/// </summary>
public sealed class AltGrSiblingPolicy
{
    private readonly IKeyboardLayoutProbe _probe;
    /// <summary>
    /// Null until the first read, so the first RefreshLayouts always reports a change.
    /// </summary>
    private string? _layoutsSeen;

    public AltGrSiblingPolicy(IKeyboardLayoutProbe probe) =>
        _probe = probe ?? throw new ArgumentNullException(nameof(probe));

    /// <summary>
    /// Re-reads the installed layouts and returns whether their signature
    /// changed since the last read. Answers true on a first call, even when
    /// the list is empty.
    /// </summary>
    public bool RefreshLayouts()
    {
        var signature = Signature();
        // Signatures are compared after sorting, so the same layouts in a different order do not
        // count as a change.
        if (signature == _layoutsSeen)
        {
            return false;
        }

        _layoutsSeen = signature;
        return true;
    }

    /// <summary>
    /// True when any installed layout types a character at this
    /// virtual-key/modifier combination under AltGr.
    /// </summary>
    public bool StealsAltGrCharacter(int virtualKey, int modifiers)
    {
        // The bits are HotkeyChord's. Under Win, AltGr types nothing, so no layout is asked.
        if ((modifiers & HotkeyChord.Win) != 0)
        {
            return false;
        }

        // Shift changes which character a layout produces, so it is passed through to the probe.
        var shift = (modifiers & HotkeyChord.Shift) != 0;

        var layouts = Layouts();
        // Records the signature of the list just read, so a later RefreshLayouts compares against
        // it rather than against an older read.
        _layoutsSeen = Signature(layouts);

        foreach (var layout in layouts)
        {
            // Catches per layout: a probe that throws for one layout stops the loop with true
            // instead of failing the whole query.
            try
            {
                if (_probe.AltGrTypesCharacter(layout, virtualKey, shift))
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // Fails closed: a layout that cannot be asked counts as typing a character.
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Returns the candidates unchanged when no installed layout types a
    /// character at this combination, otherwise none.
    /// </summary>
    public IReadOnlyList<int> Allowed(
        int virtualKey,
        int modifiers,
        IReadOnlyList<int> candidates)
    {
        // Null or an empty list both give an empty result, without asking the probe.
        if (candidates is not { Count: > 0 })
        {
            return [];
        }

        if (!StealsAltGrCharacter(virtualKey, modifiers))
        {
            return candidates;
        }

        // When a layout types a character here, no candidate survives.
        return [];
    }

    /// <summary>Re-enumerated per query, since layouts change at runtime.
    /// Every failure path collapses to no layouts.</summary>
    private IReadOnlyList<long> Layouts()
    {
        try
        {
            // A null list from the probe is treated as no layouts, the same as a throw.
            return _probe.InstalledLayouts() ?? Array.Empty<long>();
        }
        catch (Exception)
        {
            // No layouts to ask → fail open.
            return [];
        }
    }

    private string Signature() => Signature(Layouts());

    /// <summary>
    /// Layout ids are joined in ascending order, e.g. {0x409, 0x407} gives "1031,1033".
    /// </summary>
    private static string Signature(IReadOnlyList<long> layouts) =>
        string.Join(",", System.Linq.Enumerable.OrderBy(layouts, l => l));
}
