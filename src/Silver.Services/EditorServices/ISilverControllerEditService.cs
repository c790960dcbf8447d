/*
 * Declares the contract for business controller edit models in a solution. Controllers are read as
 * a list, as names, singly by name or from an XML node, and as raw XML nodes. Groups can be read
 * synchronously or asynchronously. The contract also covers deleting, cloning and clearing a
 * per-solution cache. Two events carry a SilverSolution to subscribers interested in base or
 * business entities.
 */
using Silver.Application;
using Silver.Core;
using Silver.Models.EditModel.Controller;
using Silver.Models.ViewModels;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using System.Xml;

namespace Silver.Services.EditorServices
{
    /// <summary>
    /// Service that deals with controller edits and sets up quick methods to call edit.
    /// </summary>
    public interface ISilverControllerEditService
    {
        Errors Errors { get; }
        /// <summary>
        /// Subscribers receive the SilverSolution in which base entities were affected; the next
        /// event does the same for business entities.
        /// </summary>
        event Action<SilverSolution> OnBaseEntityAffected;
        event Action<SilverSolution> OnBusinessEntityAffected;
        event Action<int, int> OnLoadProgress;
        event Action OnLoadComplete;
        bool Delete(SilverSolution solution, string controllerName);
        /// <summary>
        /// Returns a SilverActionResult rather than the bool of the plain Delete overloads.
        /// </summary>
        SilverActionResult DeleteWithAllRelations(SilverSolution solution, string controllerName);
        bool Delete(string solutionId, string controllerName);

        /// <summary>
        /// Three overloads locate a controller by solution object and name, by solution id and
        /// name, or directly from an already selected XML node.
        /// </summary>
        BusinessControllerEditModel GetController(SilverSolution silverSolution, string controllerName);
        BusinessControllerEditModel GetController(string solutionId, string controllerName);
        BusinessControllerEditModel GetController(XmlNode node);

        XmlNode GetControllerNode(SilverSolution silverSolution, string controllerName);

        XmlNodeList GetControllerNodes(SilverSolution silverSolution);

        List<BusinessControllerEditModel> GetControllersList(SilverSolution silverSolution);
        List<BusinessControllerEditModel> GetControllersList(string solutionId);

        List<string> GetControllersName(SilverSolution solution);

        List<SilverComboBoxModel> GetGroups(SilverSolution solution);
        /// <summary>
        /// Async counterpart of GetGroups with the same input, wrapping the same list type in a
        /// Task.
        /// </summary>
        Task<List<SilverComboBoxModel>> GetGroupsAsync(SilverSolution solution);

        /// <summary>
        /// Looks for the BusinessEntityEditModel that is used by the BusinessController. The search is performed based on the SbeName
        /// </summary>
        /// <param name="solution"></param>
        /// <param name="SbeName"></param>
        /// <returns></returns>
        BusinessControllerEditModel GetControllerBySBEName(SilverSolution solution, string SbeName);
        /// <summary>
        /// Takes the same parameters and returns the same result type as DeleteWithAllRelations.
        /// </summary>
        SilverActionResult DeleteWithAllRelationsTestRun(SilverSolution solution, string controllerName);
        /// <summary>
        /// Takes the model to copy, a suggested name and an sbeName, and returns a new
        /// BusinessControllerEditModel.
        /// </summary>
        BusinessControllerEditModel CloneController(SilverSolution solution, BusinessControllerEditModel model, string suggestedName, string sbeName);
        void CleanCache(SilverSolution solution);
    }
}
