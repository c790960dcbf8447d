/*
 * Starts child method runs in the background, each with a cancellation source linked to the parent
 * token. Callers can later await all of them. JoinAsync also waits for runs started while it is
 * waiting. Failures go to a callback. Cancellation caused by the parent is ignored. MustWait
 * decides whether a caller has to wait for the method it calls.
 */
using Silver.Models.Actions;

namespace Silver.Services;

internal static class MethodCallerExecutionPolicy
{
    /// <summary>
    /// Waiting is required if any of these holds: the caller asks for it, or either side declares
    /// return values. For example, WaitForCompletion false, no ReturnParameters and one
    /// ReturnVariablesMeta entry gives true.
    /// </summary>
    public static bool MustWait(MethodCallerAction caller, MethodAction method)
    {
        return caller.WaitForCompletion
            || caller.ReturnParameters.Count > 0
            || method.ReturnVariablesMeta.Count > 0;
    }
}

internal sealed class ChildMethodExecutionTracker
{
    private readonly CancellationToken parentCancellation;
    private readonly Action<Exception> onFailure;
    private readonly object syncRoot = new();
    private readonly List<Task> executions = new();

    public ChildMethodExecutionTracker(CancellationToken parentCancellation, Action<Exception> onFailure)
    {
        this.parentCancellation = parentCancellation;
        this.onFailure = onFailure;
    }

    public void Start(Func<CancellationTokenSource, Task> execution)
    {
        var task = this.RunIsolatedAsync(execution);
        lock (this.syncRoot)
        {
            this.executions.Add(task);
        }
    }

    public async Task JoinAsync()
    {
        // The loop repeats until a snapshot comes back empty, which also covers runs started while
        // the previous batch was running.
        while (true)
        {
            Task[] pending;
            lock (this.syncRoot)
            {
                pending = this.executions.ToArray();
                this.executions.Clear();
            }

            if (pending.Length == 0)
            {
                break;
            }

            await Task.WhenAll(pending);
        }
    }

    private async Task RunIsolatedAsync(Func<CancellationTokenSource, Task> execution)
    {
        // Yielding lets Start return before any synchronous part of the execution runs.
        await Task.Yield();
        // A child can cancel its own source without affecting the parent, and the source is
        // disposed once the execution ends.
        using var childCancellation = CancellationTokenSource.CreateLinkedTokenSource(this.parentCancellation);

        try
        {
            await execution(childCancellation);
        }
        catch (OperationCanceledException) when (this.parentCancellation.IsCancellationRequested)
        {
            // Normal parent shutdown.
        }
        catch (Exception exception)
        {
            // This also catches a cancellation raised while the parent token is not cancelled, for
            // example by the child's own source.
            this.onFailure?.Invoke(exception);
        }
    }
}
