/*
 * Lists the installed keyboard layouts and tests whether AltGr plus a key types a character.
 */
using System.Collections.Generic;

namespace VelviRo.Core.Platform;

public interface IKeyboardLayoutProbe
{
    IReadOnlyList<long> InstalledLayouts();

    bool AltGrTypesCharacter(long layout, int virtualKey, bool shift);
}
