/*
 * Models the result of delivering transcription text as an immutable record; the factory methods
 * build each of the three statuses, filling only the fields that case uses.
 */
namespace VelviRo.Core.Platform;

/// <summary>The result of an attempt to deliver transcription text to the user.</summary>
public sealed record TextInsertionOutcome(
    TextInsertionStatus Status,
    TextInsertionReason Reason = TextInsertionReason.None,
    string? TargetProcessName = null,
    string? Detail = null)
{
    public static TextInsertionOutcome Pasted(string? targetProcessName = null) =>
        new(TextInsertionStatus.Pasted, TargetProcessName: targetProcessName);

    public static TextInsertionOutcome LeftOnClipboard(TextInsertionReason reason, string? targetProcessName = null, string? detail = null) =>
        new(TextInsertionStatus.LeftOnClipboard, reason, targetProcessName, detail);

    /// <summary>
    /// A failure never records a target process name, even when one is known.
    /// </summary>
    public static TextInsertionOutcome Failed(TextInsertionReason reason, string? detail = null) =>
        new(TextInsertionStatus.Failed, reason, Detail: detail);

    /// <summary>
    /// Only a paste counts as delivered, so text left on the clipboard reports false here.
    /// </summary>
    public bool WasDelivered => Status == TextInsertionStatus.Pasted;
}
