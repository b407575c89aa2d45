namespace VelviRo.Core.Models;

/// <summary>
/// Keeps a store from writing over a damaged file it could not set aside. Saves are allowed until
/// <see cref="Disable"/>; <see cref="Enable"/> allows them again after a good load.
/// </summary>
public sealed class SaveGuard
{
    private volatile string? _disabledReason;

    /// <summary>Why saves are refused, or null while they are allowed.</summary>
    public string? DisabledReason => _disabledReason;

    public void Enable() => _disabledReason = null;

    public void Disable(string reason) => _disabledReason = reason;

    /// <summary>True when a save may go ahead; otherwise hands the reason to <paramref name="refused"/>.</summary>
    public bool Allow(Action<string> refused)
    {
        var reason = _disabledReason;
        if (reason is null) return true;
        refused(reason);
        return false;
    }
}
