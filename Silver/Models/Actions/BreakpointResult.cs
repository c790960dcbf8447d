namespace Silver.Models.Actions;

// The debugger's answer at a breakpoint. The runtime pieces name "break at the next point" differently; those names
// are aliases of StepOver.
public enum BreakpointResult
{
    // Run on without stopping (also the answer when no debugger is attached).
    DoNotAskToBreak,

    // Stop again at the next breakpoint position.
    StepOver,

    // Step into the method a method caller runs.
    StepInto,

    // Stop the run.
    Resume,

    STEP_IN = StepOver,
    StepIn = StepOver,
    CONTINUE = StepOver,
    Break = StepOver,
    CreateBreakpoint = StepOver,
    ContinueToNextBreakpoint = StepOver,
    Exception = StepOver,
    PauseLooping = StepOver,
    Scoped = StepOver,
    RunAll = StepOver
}
