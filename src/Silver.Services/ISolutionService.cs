using Silver.Application;
using Silver.Models;

namespace Silver.Services;

/// <summary>
/// Resolves the current solution and loads, saves and caches its configurations.
/// </summary>
public interface ISolutionService
{
    /// <summary>
    /// Parameterless counterpart of GetDefaultPage(SilverSolution?).
    /// </summary>
    string DefaultPage { get; }

    /// <summary>
    /// Gets the current Silver Solution based on the provided solution name or authorization token in the HTTP context.
    /// </summary>
    /// <param name="token">(Optional) The token used for authorization.</param>
    /// <returns>The current Silver Solution.</returns>
    SilverSolution GetCurrentSolution(string? token = null);

    /// <summary>
    /// Gets the confiugred DefaultPage for the solution if it exists. Otherwise the site's Login route is returned.
    /// </summary>
    /// <param name="solution">(Optional) The <see cref="SilverSolution"/> used to retrieve its solution configurations for the DefaultPage.</param>
    /// <returns>(String)Path to destination page.</returns>
    string GetDefaultPage(SilverSolution? solution);


    /// <summary>
    /// Retrieves the SilverSolution object based on the specified solution name. The SolutionName can be a custom domain or the solution id.
    /// </summary>
    /// <param name="solutionName">The name of the solution.</param>
    /// <returns>The SilverSolution object matching the provided solution name.</returns>
    SilverSolution? GetSolution(string solutionName);

    /// <summary>
    /// Retrieves the SilverSolution object based on the provided solution ID.
    /// </summary>
    /// <param name="solutionId">The ID of the solution to retrieve.</param>
    /// <returns>The SilverSolution object matching the provided solution ID.</returns>
    SilverSolution? GetSolutionById(string solutionId);

    /// <summary>
    /// Loads and returns the solution configurations for the specified solution.
    /// </summary>
    /// <param name="solution">The solution to retrieve the configurations for.</param>
    /// <returns>The solution configurations.</returns>
    SolutionConfigurations GetSolutionConfigurations(SilverSolution solution);

    /// <summary>
    /// Removes the cache for the specified solution.
    /// </summary>
    /// <param name="solution">The <see cref="SilverSolution"/> hosting the cache to remove.</param>
    void RemoveCache(SilverSolution solution);

    /// <summary>
    /// Saves the solution configurations to the database.
    /// </summary>
    /// <param name="solution">The <see cref="SilverSolution"/> that is about to save its configurations.</param>
    /// <param name="solutionConfigurations">(Optional) The new configurations to save. if not provided the passed solutions Configurations will be used.</param>
    void SaveSolutionConfigurations(SilverSolution solution, SolutionConfigurations? solutionConfigurations = null);
}
