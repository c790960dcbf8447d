/*
 * Declares text search over a solution's edit models, returning IBaseEditModel matches. Every
 * search method takes matchCase and matchWhole. SearchCustom adds five include flags, all
 * defaulting to false. SearchInDept accepts any object.
 */
using Silver.Application;
using Silver.Models.EditModel;
using System.Collections.Generic;

namespace Silver.Services.EditorServices
{
	public interface ISearchEditService
	{

		bool IsSearchMatch(string value, string searchTerm, bool matchCase, bool matchWhole);
		IEnumerable<IBaseEditModel> SearchAll(SilverSolution solution, string searchTerm, bool matchCase = false, bool matchWhole = false);
		IEnumerable<IBaseEditModel> SearchCustom(
			   SilverSolution solution,
			   string searchTerm,
			   bool matchCase = false,
			   bool matchWhole = false,
			   bool includeBase = false,
			   bool includeBusiness = false,
			   bool includeController = false,
			   bool includeLookup = false,
			   bool includeBasement = false);


		bool SearchInDept(object obj, string searchTerm, bool matchCase, bool matchWhole);


	}
}
