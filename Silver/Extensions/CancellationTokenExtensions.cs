namespace Silver.Extensions;

public static class CancellationTokenExtensions
{
    // A task that completes when the token is cancelled.
    public static Task AsTask(this CancellationToken token)
    {
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        token.Register(() => completion.TrySetResult());
        return completion.Task;
    }
}
