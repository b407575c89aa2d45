using System;
using System.Threading;
using System.Threading.Tasks;

namespace VelviRo.Core.Utilities;

/// <summary>
/// Generic attempt-with-delay loop.
/// </summary>
public static class RetryHelper
{
    /// <summary>
    /// Repeats <paramref name="action"/> until it succeeds, exhausts
    /// <paramref name="maxAttempts"/>, or is cancelled.
    ///
    /// Delay between attempts: <c>baseDelayMs * 2^(attempt - 1)</c> — i.e. 250ms,
    /// 500ms, 1s for a 4-attempt run.
    /// The final attempt rethrows without sleeping.
    ///
    /// <paramref name="onRetry"/> observes failures before the sleep (attempt
    /// number is the one that just failed).
    /// </summary>
    /// <returns>The value from the first successful attempt.</returns>
    public static async Task<T> WithRetryAsync<T>(
        Func<int, Task<T>> action,
        Action<int, Exception>? onRetry = null,
        int maxAttempts = 3,
        int baseDelayMs = 250,
        CancellationToken cancellationToken = default)
    {
        // With maxAttempts at 1 the filter below is never true, so the only attempt's exception
        // propagates unchanged.
        if (maxAttempts < 1)
        {
            throw new ArgumentOutOfRangeException(nameof(maxAttempts), "maxAttempts must be at least 1");
        }

        Exception? lastException = null;

        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();

            try
            {
                return await action(attempt).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // Cancellation must propagate unchanged — never swallowed, never retried.
                throw;
            }
            catch (Exception ex) when (attempt < maxAttempts)
            {
                lastException = ex;
                onRetry?.Invoke(attempt, ex);

                // With the defaults (3 attempts, 250 ms) the waits are 250 ms and then 500 ms;
                // large attempt counts can overflow the int shift.
                int delayMs = baseDelayMs * (1 << (attempt - 1));
                // Passing the token lets a cancel during the wait throw right away instead of
                // after the full delay.
                await Task.Delay(delayMs, cancellationToken).ConfigureAwait(false);
            }
        }

        // Unreachable in practice: the final attempt either returns or throws.
        throw lastException ?? new InvalidOperationException("RetryHelper.WithRetryAsync exited without success or exception.");
    }
}
