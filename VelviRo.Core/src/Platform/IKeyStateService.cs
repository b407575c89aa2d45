/*
 * Reports whether the key with a given virtual-key code is currently down.
 */
namespace VelviRo.Core.Platform;

public interface IKeyStateService
{
    bool IsKeyDown(int virtualKeyCode);
}
