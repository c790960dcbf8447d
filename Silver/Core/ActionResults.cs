namespace Silver.Core;

// Short names of the results of SilverActionResult.
public static class ActionResults
{
    public const SilverActionResult.SilverActionsResults Success = SilverActionResult.SilverActionsResults.Success;
}
