namespace Silver.Models.Actions;

// An action that prepares its values before it runs; the debugger can stop after that setup.
public interface ISetupDepandantAction
{
    bool PostSetupBreakpoint { get; set; }
}
