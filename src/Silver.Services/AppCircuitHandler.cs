/*
 * Links Blazor Server circuits to the action handlers started for them. When a circuit opens, its
 * id is written into the CircuitContext this handler shares, and handlers are then kept in
 * ActionHandlerRegistry under that id. When the connection drops, CancelAsync is called on a
 * snapshot of that circuit's handlers. The registry keeps one list per circuit and locks each list
 * on its own. It drops a list once it is empty.
 */
using Microsoft.AspNetCore.Components.Server.Circuits;

namespace Silver.Services;

public class CircuitContext
{
    public string? CircuitId { get; set; }
}

public class AppCircuitHandler : CircuitHandler
{
    private readonly CircuitContext _circuitContext;
    private readonly ActionHandlerRegistry _registry;

    public AppCircuitHandler(CircuitContext circuitContext, ActionHandlerRegistry registry)
    {
        _circuitContext = circuitContext;
        _registry = registry;
    }

    public override Task OnCircuitOpenedAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        // Code that shares this CircuitContext instance can read the id later and use it as the
        // registry key.
        this._circuitContext.CircuitId = circuit.Id;
        return Task.CompletedTask;
    }

    public override Task OnConnectionDownAsync(Circuit circuit, CancellationToken cancellationToken)
    {
        // when the client disconnects/refreshes,
        // cancel anything and EVERYTHING tied to this circuit
        var handlers = this._registry.GetHandlers(circuit.Id);
        // The loop runs over a copy, so handlers that unregister while being cancelled do not
        // change the collection being enumerated.
        foreach (var actionHandler in handlers)
        {
            actionHandler.CancelAsync();
        }
        return Task.CompletedTask;
    }
}

public class ActionHandlerRegistry
{
    // circuitId -> list of handlers
    private readonly System.Collections.Concurrent.ConcurrentDictionary<string, List<ActionHandler>> _handlers
        = new();

    public void Register(string circuitId, ActionHandler handler)
    {
        // The list may be removed by Unregister between this call and the lock below, so the
        // identity check inside the lock decides whether it is still live.
        var list = this._handlers.GetOrAdd(circuitId, _ => new List<ActionHandler>());
        lock (list)
        {
            // Unregister may have dropped this list meanwhile: then the handler goes on the circuit's new list
            if (this._handlers.TryGetValue(circuitId, out var current) && current == list)
            {
                list.Add(handler);
                return;
            }
        }
        // The recursion then finds or creates the circuit's current list and repeats the check.
        Register(circuitId, handler);
    }

    public void Unregister(string circuitId, ActionHandler handler)
    {
        if (!this._handlers.TryGetValue(circuitId, out var list))
            return;

        lock (list)
        {
            list.Remove(handler);
            // This is done under the list's lock, so a Register holding this same list sees the
            // removal and retries instead of adding to an orphaned list.
            if (list.Count == 0)
                this._handlers.TryRemove(circuitId, out _);
        }
    }

    // get and return a snapshot copy of the handler list
    public IReadOnlyList<ActionHandler> GetHandlers(string circuitId)
    {
        if (this._handlers.TryGetValue(circuitId, out var list))
        {
            lock (list)
            {
                // The copy is made under the lock, so callers never enumerate a list another
                // thread is changing.
                return list.ToList();
            }
        }

        return Array.Empty<ActionHandler>();
    }
}
