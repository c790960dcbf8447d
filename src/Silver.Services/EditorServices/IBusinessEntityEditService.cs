using Silver.Application;
using Silver.Core;
using Silver.Models.EditModel.BusinessEntity;
using System.Xml;

namespace Silver.Services.EditorServices;

/// <summary>
/// Editor service for business entities: delete, duplicate, promote to a controller, and list.
/// </summary>
public interface IBusinessEntityEditService
{
    #region Properties

    /// <summary>
    /// Errors collected by this service.
    /// </summary>
    Errors Errors { get; }

    #endregion Properties

    #region Events

    /// <summary>
    /// Occurs when a business controller affected by the event.
    /// </summary>
    event Action<SilverSolution>? OnBusinessControllerAffected;

    /// <summary>
    /// Occurs when a business entity list affected by the event.
    /// </summary>
    event Action<SilverSolution, List<BusinessEntityEditModel>>? OnBusinessEntityListAffected;

    /// <summary>
    /// Occurs when a base entity affected by the event.
    /// </summary>
    event Action<SilverSolution>? OnBaseEntityAffected;
    /// <summary>
    /// Raised while a load runs. OnLoadComplete marks its end.
    /// </summary>
    event Action<int, int>? OnLoadProgress;
    /// <summary>
    /// Raised once loading has finished.
    /// </summary>
    event Action? OnLoadComplete;
    #endregion Events

    #region Public Methods
    /// <summary>
    /// Takes only the solution, while OnBusinessEntityListAffected also carries a list. The
    /// implementation has to supply that list itself.
    /// </summary>
    void InvokeBusinessEntityListAffected(SilverSolution solution);

    /// <summary>
    /// Removes the specified BusinessEntity from the XML file.
    /// </summary>
    /// <param name="solution">The SilverSolution object.</param>
    /// <param name="businessEntityName">Name of the BusinessEntity to remove.</param>
    bool Delete(SilverSolution solution, string businessEntityName);

    /// <summary>
    /// Removes the specified BusinessEntity from the XML file.
    /// </summary>
    /// <param name="solutionId">Id of the Solution Application.</param>
    /// <param name="businessEntityName">Name of the BusinessEntity.</param>
    bool Delete(string solutionId, string businessEntityName);

    /// <summary>
    /// Duplicates a business entity.
    /// </summary>
    /// <param name="solution">The solution containing the business entity.</param>
    /// <param name="bse">The business entity to duplicate.</param>
    bool Duplicate(SilverSolution solution, BusinessEntityEditModel bse);

    /// <summary>
    /// Gets available properties for a business entity object.
    /// </summary>
    /// <param name="solution">The SilverSolution object.</param>
    /// <param name="BusinessEntitybaseEntity">The BaseEntity related with the business entity object.</param>
    /// <returns></returns>
    List<Property> GetAvailableProperties(SilverSolution solution, BaseEntity BusinessEntitybaseEntity);

    /// <summary>
    /// Gets the Properties out of the BaseEntity.
    /// </summary>
    /// <param name="bse">The business entity object.</param>
    /// <returns></returns>
    List<Property> GetBaseEntity(BusinessEntityEditModel bse);

    /// <summary>
    /// Gets the Business Entity nodes from the XML file.
    /// </summary>
    /// <param name="solution">The SilverSolution object.</param>
    /// <returns></returns>
    XmlNodeList GetBusinessEntityNodes(SilverSolution solution);

    /// <summary>
    /// Gets the list Business Entities.
    /// </summary>
    /// <param name="silverSolution">The SilverSolution object.</param>
    /// <returns></returns>
    List<BusinessEntityEditModel> GetList(SilverSolution silverSolution);

    /// <summary>
    ///     Gets all business entities and initializes the properties of each business entity.
    /// </summary>
    /// <param name="solutionId">The id of the silver solution.</param>
    /// <returns>
    ///     A list of <see cref="GetList(SilverSolution)" /> objects with their properties initialized.
    /// </returns>
    List<BusinessEntityEditModel> GetList(string solutionId);

    /// <summary>
    ///     Promotes a BusinessEntity to a BusinessController that has to be included in the application xml file.
    ///     Used for Application configuration files from version 8.1.0 and above.
    ///     For Application configuration files from version 8.0.0 and below, modifications to handle BusinessControllers
    ///     remain.
    /// </summary>
    /// <param name="silverSolution"></param>
    /// <param name="nameOfBusinessEntity"></param>
    /// <returns>true if the promotion was sucessful false if not.</returns>
    bool PromoteToController(SilverSolution silverSolution, string nameOfBusinessEntity, string? controllerName = null);

    /// <summary>
    /// Generates methodactions for a boolean of the given businessentity property
    /// This will generate a method  where 2 variables are given and the boolean property is compared agianst a given boolean value and returned if it applies to the condition
    /// </summary>
    /// <param name="businessEntityName"></param>
    /// <param name="propertyName"></param>
    /// <returns></returns>
    List<Method> GenerateTrueBooleanMethod(string businessEntityName, string trueName, string falseName, string propertyName);

    /// <summary>
    /// get a businessentityeditmodel by the name
    /// </summary>
    /// <param name="silverSolution"></param>
    /// <param name="businessEntityName"></param>
    /// <returns></returns>
    BusinessEntityEditModel Get(SilverSolution silverSolution, string businessEntityName);

    /// <summary>
    /// Clears cached business entity data for the solution.
    /// </summary>
    void CleanCache(SilverSolution solution);
    #endregion Public Methods
}
