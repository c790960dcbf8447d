/*
 * Declares the contract for SilverBusinessEntity edit models in a solution: listing them by
 * solution object or solution id, reading their XML nodes, deleting them, and clearing a
 * per-solution cache, with load events.
 */
using Silver.Core;
using Silver.Models.EditModel.SilverBusinessEntity;
using System;
using System.Collections.Generic;
using System.Xml;
using Silver.Application;

namespace Silver.Services.EditorServices
{
    public interface ISilverBusinessEntityEditService

    {
        event Action<int, int> OnLoadProgress;
        event Action OnLoadComplete;
        void CleanCache(SilverSolution solution);
        SilverActionResult Delete(SilverSolution solution,
                            string silverBusinessController,
                            string sbeName);

		/// <summary>
		/// Unlike Delete, this needs no controller name, only the entity name, and also returns a
		/// SilverActionResult.
		/// </summary>
		SilverActionResult DeleteOrphanSbe(SilverSolution solution,
													string sbeName);
		XmlNodeList GetBusinessEntityNodes(SilverSolution solution);
        List<SilverBusinessEntityEditModel> GetList(SilverSolution silverSolution);
        List<SilverBusinessEntityEditModel> GetList(string solutionId);
    }
}
