/*
 * Clipboard panel enums: which window holds the foreground, which key arrived, the action a key
 * maps to, and how a row click was lost.
 */
namespace VelviRo.Core.Models;

public enum ClipboardPanelForeground
{
    Panel = 0,
    PanelPopup = 1,
    OwnHiddenWindow = 2,
    None = 3,
    Elsewhere = 4,
}

public enum ClipboardPanelKey
{
    Other = 0,
    Escape = 1,
    Up = 2,
    Down = 3,
    Enter = 4,
}

public enum ClipboardPanelKeyAction
{
    None = 0,
    Dismiss = 1,
    SelectPrevious = 2,
    SelectNext = 3,
    PasteSelected = 4,
}

public enum ClipboardRowClickLoss
{
    PressSeen = 0,
    PressNotSeen = 1,
    ReleaseNotSeen = 2,
}
