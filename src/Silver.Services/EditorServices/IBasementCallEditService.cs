using Silver.Application;
using Silver.Core;
using Silver.Models.EditModel.BasementCalls;
using System.Xml;

namespace Silver.Services.EditorServices
{
    /// <summary>
    /// The service responsible for processing/persisting changes for the next-generation automation methods.
    /// </summary>
    public interface IBasementCallEditService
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
        /// This method is used to delete BasementCalls from the BasementCalls.xml file
        /// </summary>
        /// <param name="solution">The solution to delete the basement call from</param>
        /// <param name="bc">The basement call to delete</param>
        void Delete(SilverSolution solution, BasementCallEditModel bc);

        /// <summary>
        /// get a list of BasementCallEditModels from a solutionname
        /// </summary>
        /// <param name="silverSolution"></param>
        /// <returns></returns>
        List<BasementCallEditModel> GetList(SilverSolution silverSolution, bool forceReload = false);

        /// <summary>
        /// gets a BasmentCallEditModel by its name
        /// </summary>
        /// <param name="silverSolution"></param>
        /// <param name="basementCallName"></param>
        /// <returns></returns>
        BasementCallEditModel? GetBasementCallByName(SilverSolution silverSolution, string basementCallName);

        /// <summary>
        /// this method returns the BasementCall that the PersonEditBasmentCall object needs
        /// </summary>
        /// <param name="silverSolution"></param>
        /// <param name="basementCall"></param>
        /// <returns></returns>
        BasementCallEditModel GetBasementCall(SilverSolution silverSolution, string basementCall);

        /// <summary>
        /// get a list of BasementCallEditModels from a solutionId
        /// </summary>
        /// <param name="solutionId"></param>
        /// <returns></returns>
        List<BasementCallEditModel> GetList(string solutionId);

        /// <summary>
        /// This method will get the nodes in the ApplicationXml file.
        /// </summary>
        /// <returns>List with the basementcalls from the application xml file.</returns>
        XmlNodeList GetNodes(SilverSolution solution);
    }
}
