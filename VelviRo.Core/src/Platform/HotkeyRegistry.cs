/*
 * Describes hotkey registrations as value records and carries the id of a pressed hotkey in event
 * data.
 */
namespace VelviRo.Core.Platform;

public sealed record HotkeyRegistration(string Id, int KeyCode, int Modifiers)
{
    /// <summary>
    /// Stays null unless set in an object initializer, since it has no default and is not a
    /// constructor parameter.
    /// </summary>
    public IReadOnlyList<int> AlsoModifiers { get; init; }
}

public sealed class HotkeyPressedEventArgs(string hotkeyId) : EventArgs
{
    public string HotkeyId { get; } = hotkeyId;
}
