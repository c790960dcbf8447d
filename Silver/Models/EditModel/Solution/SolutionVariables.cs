namespace Silver.Models.EditModel.Solution;

// Named values: the solution's environment variables and secrets, and the application settings' variables (AppEnv).
public class SolutionVariables
{
    public List<SolutionVariable> Variables { get; set; } = new();
}
