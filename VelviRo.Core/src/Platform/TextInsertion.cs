/*
 * Outcome of inserting text (pasted, left on the clipboard, or failed) together with the reason.
 */
namespace VelviRo.Core.Platform;

public enum TextInsertionReason
{
    None = 0,
    TargetElevated = 1,
    FocusChanged = 2,
    SendInputBlocked = 3,
    ClipboardBusy = 4,
    NothingToInsert = 5,
    Exception = 6,
}

public enum TextInsertionStatus
{
    Pasted = 0,
    LeftOnClipboard = 1,
    Failed = 2,
}
