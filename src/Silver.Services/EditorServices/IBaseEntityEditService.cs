using Silver.Application;
using Silver.Core;
using Silver.Models.EditModel;
using System.Xml;

namespace Silver.Services.EditorServices;

/// <summary>
/// Editor service for base entities in a solution's xml.
/// </summary>
public interface IBaseEntityEditService
{
    /// <summary>
    /// Errors collected by this service.
    /// </summary>
    Errors Errors { get; }

    /// <summary>
    /// Occurs when a business entity affected by the event.
    /// </summary>
    event Action<SilverSolution>? BusinessEntityAffected;
    /// <summary>
    /// Raised while a load runs with two integer values. OnLoadComplete marks the end of the load.
    /// </summary>
    event Action<int, int>? OnLoadProgress;
    /// <summary>
    /// Raised once loading has finished.
    /// </summary>
    event Action? OnLoadComplete;
    /// <summary>
    /// Create a BaseEntity object based of the given parameters 
    /// </summary>
    /// <param name="solution">The solution</param>
    /// <param name="be"></param>
    void CreateBaseEntity(SilverSolution solution, BaseEntityEditModel be);

    /// <summary>
    /// Overload that builds a base entity from plain names and a connection string instead of an
    /// edit model.
    /// </summary>
    void CreateBaseEntity(SilverSolution solution, string identifierName, string tableName, string baseEntityName, string connectionString);

    /// <summary>
    /// Gets a BaseEntityEditModel lit from the Base Entity signs data section
    /// </summary>
    /// <param name="silverSolution"></param>
    /// <returns></returns>
    List<BaseEntityEditModel> GetBaseEntityList(SilverSolution silverSolution);

    /// <summary>
    /// Quickload a BaseEntityEditModel lit from the Base Entity signs data section
    /// </summary>
    /// <param name="solutionId"></param>
    /// <returns></returns>
    List<BaseEntityEditModel> GetBaseEntityList(string solutionId);

    /// <summary>
    /// Gets a BaseEntityEditModel from the Base Entity signs data section
    /// </summary>
    /// <param name="solutionId"></param>
    /// <param name="baseEntityName"></param>
    /// <returns></returns>
    BaseEntityEditModel? GetBaseEntity(string solutionId, string baseEntityName);

    /// <summary>
    /// Gets a BaseEntityEditModel from the Base Entity signs data section
    /// </summary>
    /// <param name="silverSolution"></param>
    /// <param name="baseEntityName"></param>
    /// <returns></returns>
    BaseEntityEditModel? GetBaseEntity(SilverSolution silverSolution, string baseEntityName);

    /// <summary>
    /// Gets the BaseEntity nodes from the Base Entity signs data section
    /// </summary>
    /// <param name="silverSolution"></param>
    /// <returns></returns>
    XmlNodeList GetBaseEntityNodes(SilverSolution silverSolution);

    /// <summary>
    /// Checks if the basentity already exist as a businessEntity, basetentitys are promotable
    /// </summary>
    /// <param name="beem"></param>
    /// <param name="solution"></param>
    /// <returns></returns>
    bool HasBusinessEntity(BaseEntityEditModel beem, SilverSolution solution);

    /// <summary>
    /// A basentity can only be promoted to a controller if the baseentityname doesnt exist in the businessentity list yet
    /// </summary>
    /// <param name="bse"></param>
    /// <param name="solution"></param>
    /// <returns></returns>
    bool IsPromotable(BaseEntityEditModel bse, SilverSolution solution);

    /// <summary>
    /// Generates new property and gives it an important ID to keep track of it
    /// when saving the changes made to the business entity
    /// </summary>
    /// <param name="solution"></param>
    /// <param name="be"></param>
    /// <param name="propName"></param>
    /// <param name="dataType"></param>
    void AddNewProperty(SilverSolution solution, BaseEntityEditModel be, string propName, string dataType, int? index = null);

    /// <summary>
    /// Creates a new BaseEntity object and adds to the xml/bsentity list
    /// </summary>
    /// <param name="solution"></param>
    /// <param name="newBaseEntityName"></param>
    /// <param name="domain"></param>
    void AddNewBaseEntity(SilverSolution solution, string newBaseEntityName, Domain domain);

    /// <summary>
    /// Clears cached base entity data for the solution. After xml changes made outside this
    /// service, clear the cache so reads do not return stale results.
    /// </summary>
    void CleanCache(SilverSolution solution);
}
