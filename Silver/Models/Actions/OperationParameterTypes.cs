namespace Silver.Models.Actions;

// The prefixes of variable names, after how the variable reaches an action.
public static class OperationParameterTypes
{
    /// <summary>
    /// Both values are used as name prefixes, so changing one changes every variable name built
    /// from it.
    /// </summary>
    public const string Local = "Local";
    public const string Cascaded = "Cascaded";
}
