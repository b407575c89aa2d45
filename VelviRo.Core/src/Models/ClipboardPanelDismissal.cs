/*
 * Reasons the clipboard panel closed: key, toggle, pick, command or lost activation.
 */
namespace VelviRo.Core.Models;

public enum ClipboardPanelDismissal
{
    Escape = 0,
    Toggle = 1,
    EntryPicked = 2,
    CloseCommand = 3,
    LostActivation = 4,
}
