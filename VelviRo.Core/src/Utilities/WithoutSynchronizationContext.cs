/*
 * Runs a synchronous action with the thread's SynchronizationContext set to null, then puts the
 * saved context back.
 */
namespace VelviRo.Core.Utilities;

/// <summary>
/// Runs an action with the current SynchronizationContext cleared, restoring it afterwards.
/// </summary>
public static class WithoutSynchronizationContext
{
    public static void Run(Action action)
    {
        ArgumentNullException.ThrowIfNull(action);

        var previousContext = SynchronizationContext.Current;
        try
        {
            SynchronizationContext.SetSynchronizationContext(null);
            action();
        }
        finally
        {
            // Restoring in finally means a throwing action still leaves the thread with its
            // earlier context, even when that was null.
            SynchronizationContext.SetSynchronizationContext(previousContext);
        }
    }
}
