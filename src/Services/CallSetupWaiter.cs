/*
 * Waits for a call task, but gives up only if hasProgress reports nothing once the response
 * timeout has passed. Once progress exists, it waits for the call with no further limit except
 * cancellation.
 */
namespace SytaNo.Services;

public static class CallSetupWaiter
{
    public static async Task<bool> WaitAsync(
        Task<bool> call, Func<bool> hasProgress, TimeSpan responseTimeout, CancellationToken cancellationToken)
    {
        var startup = Task.Delay(responseTimeout, cancellationToken);
        if (await Task.WhenAny(call, startup) == call)
        {
            return await call.WaitAsync(cancellationToken);
        }

        cancellationToken.ThrowIfCancellationRequested();
        if (!hasProgress())
        {
            throw new TimeoutException($"No response from the call server within {responseTimeout.TotalSeconds:0} seconds. Check the number or try again.");
        }

        return await call.WaitAsync(cancellationToken);
    }
}
