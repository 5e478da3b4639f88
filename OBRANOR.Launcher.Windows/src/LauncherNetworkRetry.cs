/*
 * Runs an async operation up to a fixed number of attempts and waits a set delay between tries.
 * Only failures judged transient are retried; the caller's cancellation and all other exceptions
 * propagate at once.
 */
namespace OBRANOR.Launcher.Windows;

internal static class LauncherNetworkRetry
{
    public static async Task<T> ExecuteAsync<T>(
        Func<CancellationToken, Task<T>> operation,
        int maximumAttempts,
        TimeSpan retryDelay,
        Action<int, int, Exception> onRetry,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(operation);
        ArgumentOutOfRangeException.ThrowIfLessThan(maximumAttempts, 1);
        ArgumentOutOfRangeException.ThrowIfLessThan(retryDelay, TimeSpan.Zero);
        ArgumentNullException.ThrowIfNull(onRetry);

        var attempt = 1;
        while (true)
        {
            try
            {
                return await operation(cancellationToken);
            }
            catch (Exception exception) when (attempt < maximumAttempts
                                              && IsTransient(exception, cancellationToken))
            {
                // The callback receives the number of the attempt about to start. With
                // maximumAttempts 3, a first failure reports (2, 3); a failure on attempt 3 fails
                // the filter and propagates.
                var nextAttempt = attempt + 1;
                onRetry(nextAttempt, maximumAttempts, exception);
                await Task.Delay(retryDelay, cancellationToken);
            }

            attempt++;
        }
    }

    /// <summary>
    /// An OperationCanceledException is retried only when the caller's token is not cancelled. A
    /// cancellation the caller requested therefore ends the loop.
    /// </summary>
    private static bool IsTransient(Exception exception, CancellationToken cancellationToken) =>
        exception is HttpRequestException or OBRANOR.Launcher.Updates.UpdateTransportException
        || (exception is OperationCanceledException && !cancellationToken.IsCancellationRequested);
}
