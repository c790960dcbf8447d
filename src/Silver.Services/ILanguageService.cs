using System.Threading.Tasks;
using Silver.Application;
using Silver.BusinessControllers;

namespace Silver.Services;

/// <summary>
/// Translates terms in sync or async form and exposes the current solution, user session and
/// controller factory.
/// </summary>
public interface ILanguageService
{
    /// <summary>
    /// Syncrhonous call to get controller factory
    /// </summary>
    SilverCentralControllerFactory ControllerFactory { get; }
    
    SilverSolution Solution { get; set; }
    ITranslationProvider Translation { get; }
    /// <summary>
    /// Settable, so the service holds one user session at a time and callers swap it as needed.
    /// </summary>
    SilverUserSession USER_SESSION { get; set; }

    /// <summary>
    /// Returns singelton class ReportInstanceManager to manage report instances
    /// </summary>
    ReportInstanceManager GetReportInstanceManager();

    /// <summary>
    /// Translates the term, sync
    /// </summary>
    string Translate(string term);

    /// <summary>
    /// Translates the term, async
    /// </summary>
    Task<string> TranslateAsync(string term);
}
