/*
 * Tray icon contract. Install it with a tooltip and menu, replace the menu later, toggle its
 * visibility, and handle the icon and menu click events.
 */
using System;
using System.Collections.Generic;

namespace VelviRo.Core.Platform;

public interface ITrayService : IDisposable
{
    event EventHandler IconClicked;

    event EventHandler<TrayMenuItemEventArgs> MenuItemClicked;

    bool IsVisible { get; set; }

    void Install(string tooltip, IReadOnlyList<TrayMenuItem> items);

    void UpdateMenu(IReadOnlyList<TrayMenuItem> items);
}
