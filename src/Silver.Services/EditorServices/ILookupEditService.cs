/*
 * Declares the contract for a solution's lookup edit models. It lists them, fetches one by name,
 * reads their XML nodes, deletes, duplicates and clears a per-solution cache. It also exposes load
 * events and an Errors object.
 */
using Silver.Application;
using Silver.Core;
using Silver.Models.EditModel.Lookup;
using System;
using System.Collections.Generic;
using System.Xml;

namespace Silver.Services.EditorServices
{
   public interface ILookupEditService

    {
        event Action<int, int> OnLoadProgress;
        event Action OnLoadComplete;
        Errors Errors { get; }
        /// <summary>
        /// Takes a solution identifier string, while the next overload takes a SilverSolution; both
        /// return a bool.
        /// </summary>
        bool Delete(string solutionId, string lookupName);
        bool Delete(SilverSolution solution, string lookupName);
        bool Duplicate(SilverSolution solution, LookUpEditModel lookUp);
        List<LookUpEditModel> GetLookups(SilverSolution silverSolution);
        LookUpEditModel GetLookup(SilverSolution silverSolution, string lookupName);
        XmlNodeList GetNodes(SilverSolution silverSolution);
        void CleanCache(SilverSolution solution);
    }
}
