/*
 * Defines capturing a window target, then inserting text with that target optionally passed back.
 */
namespace VelviRo.Core.Platform;

public sealed record TextInsertionTarget(nint WindowHandle, string? ProcessName);

public interface ITextInsertionService
{
    TextInsertionTarget CaptureTarget();

    Task<TextInsertionOutcome> InsertTextAsync(
        string text,
        TextInsertionTarget? expectedTarget,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Forwards a null expected target, so implementers write only the three-argument form.
    /// </summary>
    Task<TextInsertionOutcome> InsertTextAsync(string text, CancellationToken cancellationToken = default) =>
        InsertTextAsync(text, null, cancellationToken);
}
