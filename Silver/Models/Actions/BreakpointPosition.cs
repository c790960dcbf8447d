namespace Silver.Models.Actions;

// Where the run of an action stopped at a breakpoint.
public enum BreakpointPosition
{
    PreAction,
    PreSetup,
    AfterSetup,
    PostAction,
    Pre = PreAction,
    Post = PostAction,
    After = PostAction,
    AfterAction = PostAction,
    End = PostAction
}
