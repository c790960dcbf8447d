using Silver.Application;
using Silver.Core;
using Silver.Models.EditModel.BusinessEnitytList;
using System.Xml;

namespace Silver.Services.EditorServices
{
    /// <summary>
    /// Editor service for business entity lists in a solution's xml model.
    /// </summary>
    public interface IBusinessEntityListEditService
    {
        /// <summary>
        /// Errors collected by this service.
        /// </summary>
        Errors Errors { get; }
        /// <summary>
        /// Raised while a load runs. OnLoadComplete marks its end.
        /// </summary>
        event Action<int, int>? OnLoadProgress;
        /// <summary>
        /// Raised once loading has finished.
        /// </summary>
        event Action? OnLoadComplete;
        /// <summary>
        /// Appends a new BusinessEntityList node to the solution's XML model.
        /// </summary>
        /// <param name="solution">The solution object that contains the XML model.</param>
        /// <param name="beel">The BusinessEntityList to append.</param>
        void Add(SilverSolution solution, BusinessEntityListEditModel beel);

        /// <summary>
        /// Clears cached business entity list data for the solution. Use it after changes made
        /// outside this service so the Get and GetList calls reload.
        /// </summary>
        void CleanCache(SilverSolution solution);

        /// <summary>
        /// Deletes a BusinessEntityList with the specified name from the solution.
        /// </summary>
        /// <param name="solutionId">Id of the Solution Application.</param>
        /// <param name="businessEntityListName">The name of the business entity list to be deleted.</param>
        bool Delete(string solutionId, string businessEntityListName);

        /// <summary>
        /// This method is used to delete a BusinessEntityList from the XML files.
        /// </summary>
        /// <param name="solution">The working solution.</param>
        /// <param name="businessEntityListName">The name of the business entity list.</param>
        bool Delete(SilverSolution solution, string businessEntityListName);

        /// <summary>
        /// Gets a BusinessEntityList by its name.
        /// </summary>
        /// <param name="solution">The solution that contains the BusinessEntityList.</param>
        /// <param name="businessEntityListName">The name of the BusinessEntityList.</param>
        /// <returns>
        /// A <see cref="BusinessEntityListEditModel"/> instance representing the BusinessEntityList.QuickLoad
        /// if found; otherwise, <c>null</c>.
        /// </returns>
        BusinessEntityListEditModel Get(SilverSolution solution, string businessEntityListName);

        /// <summary>
        /// Gets a BusinessEntityListEditModel.
        /// </summary>
        /// <param name="solution"></param>
        /// <param name="businessEntityListName"></param>
        /// <returns></returns>
        Task<BusinessEntityListEditModel> GetAsync(SilverSolution solution, string businessEntityListName);

        /// <summary>
        /// Retrieves the BusinessEntityList nodes from the XML model in the specified solution.
        /// </summary>
        /// <param name="solution">The solution containing the XML model.</param>
        /// <returns>The XML node list representing the BusinessEntityList nodes.</returns>
        XmlNodeList GetBusinessEntityListNodes(SilverSolution solution);

        /// <summary>
        /// Retrieves a list of business entity lists from a SilverSolution based on a businessEntityName.
        /// </summary>
        /// <param name="solution">The SilverSolution object containing the data.</param>
        /// <param name="businessEntityName">The name of the business entity to filter the data by.</param>
        /// <returns>A list of BusinessEntityListEditModel objects containing the business entity lists.</returns>
        List<BusinessEntityListEditModel> GetByBusinessEntityName(SilverSolution solution, string businessEntityName);

        /// <summary>
        /// Asynchronously nRetrievs a list of business entity lists from a SilverSolution based on a businessEntityName.
        /// </summary>
        /// <param name="solution">The SilverSolution object containing the data.</param>
        /// <param name="businessEntityName">The name of the business entity to filter the data by.</param>
        /// <returns>A list of BusinessEntityListEditModel objects containing the business entity lists.</returns>
        Task<List<BusinessEntityListEditModel>> GetByBusinessEntityNameAsync(SilverSolution solution, string businessEntityName);

        /// <summary>
        /// Gets the list of business entity lists from a Silvers solution id.
        /// </summary>
        /// <param name="solutionId">The id of the Silver Solution search the business Entity Lists in.</param>
        /// <returns>A list of BusinessEntityListEditModel objects containing the business entity lists.</returns>
        List<BusinessEntityListEditModel> GetList(string solutionId);

        /// <summary>
        /// Gets the list of business entity lists from a SilverSolution model.
        /// </summary>
        /// <param name="silverSolution">The silver solution containing the business entity lists.</param>
        /// <returns>A list of BusinessEntityListEditModel objects containing the business entity lists.</returns>
        List<BusinessEntityListEditModel> GetList(SilverSolution silverSolution);
    }
}
