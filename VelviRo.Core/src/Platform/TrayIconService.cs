using System;
using VelviRo.Core.Models;

namespace VelviRo.Core.Platform;

/// <summary>
/// One entry in the tray context menu — either an action or a separator.
/// Pure data.
/// </summary>
public sealed record TrayMenuItem(
    string Id,
    string Title,
    bool IsSeparator = false,
    bool IsEnabled = true,
    bool IsChecked = false);

/// <summary>The user picked a tray menu entry, identified by its ItemId.</summary>
public sealed class TrayMenuItemEventArgs(string itemId) : EventArgs
{
    /// <summary>
    /// Matches TrayMenuItem.Id of the entry that was picked.
    /// </summary>
    public string ItemId { get; } = itemId;
}
