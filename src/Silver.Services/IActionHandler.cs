using System.Collections.Generic;
using System.Threading.Tasks;
using Silver.Application;
using Silver.BusinessEntities;
using Silver.Models.Actions;

namespace Silver.Services;

/// <summary>
/// Runs user actions against a business entity; SourceSbes holds source entities keyed by string.
/// </summary>
public interface IActionHandler
{
    /// <summary>
    /// For internal use, used to store source sbes
    /// </summary>
    Dictionary<string, IBusinessEntity> SourceSbes { get; set; }

    Task RunUserAction(SilverSolution solution, UserAction userAction, IBusinessEntity businessEntity);
}
