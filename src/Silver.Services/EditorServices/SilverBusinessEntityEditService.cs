/*
 * Builds and caches, per solution, the list of Silver business entity edit models read from the
 * solution's configuration XML. GetList deserializes each
 * SilverBusinessEntities/SilverBusinessEntity node in parallel. It links each model to its
 * business entity, its business entity list and its owning controller, all fetched from the other
 * edit services. It stores the name-sorted, de-duplicated result under the solution ID. The delete
 * methods go through IConfigurationMaintenance and then call CleanCache, so the next GetList
 * rereads the XML instead of returning stale models.
 */
using Silver.Application;
using Silver.Configuration;
using Silver.Core;
using Silver.Models.EditModel;
using Silver.Models.EditModel.BusinessEnitytList;
using Silver.Models.EditModel.Controller;
using Silver.Models.EditModel.SilverBusinessEntity;
using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Serialization;

namespace Silver.Services.EditorServices
{
	public class SilverBusinessEntityEditService : ISilverBusinessEntityEditService
	{
		public event Action? OnLoadComplete;
		public event Action<int, int>? OnLoadProgress;
		/// <summary>
		/// Keyed by solution Configuration.ID; an entry lives until CleanCache removes it, and
		/// GetList returns the cached list instance itself.
		/// </summary>
		Dictionary<string, List<SilverBusinessEntityEditModel>> sbesCache = new Dictionary<string, List<SilverBusinessEntityEditModel>>();
		readonly IConfigurationMaintenance configurationMaintenance;
		private readonly IBusinessEntityEditService businessEntityEditService;
		private readonly IBusinessEntityListEditService businessEntityListEditService;
		private readonly ISilverControllerEditService silverControllerEditService;
		public SilverBusinessEntityEditService(IConfigurationMaintenance configurationMaintenance, IBusinessEntityEditService businessEntityEditService, IBusinessEntityListEditService businessEntityListEditService, ISilverControllerEditService silverControllerEditService)
		{
			this.configurationMaintenance = configurationMaintenance;
			this.businessEntityEditService = businessEntityEditService;
			this.businessEntityListEditService = businessEntityListEditService;
			this.silverControllerEditService = silverControllerEditService;

		}
		/// <summary>
		/// Looks the solution up by its configuration ID among the application's loaded solutions
		/// and delegates to the SilverSolution overload.
		/// </summary>
		public List<SilverBusinessEntityEditModel> GetList(string solutionId)
		{
			var solution = SilverApplication.Instance.Solutions.FirstOrDefault(x => x.Configuration.ID == solutionId);
			return GetList(solution);
		}
		public List<SilverBusinessEntityEditModel> GetList(SilverSolution silverSolution)
		{
			// A cache hit skips all XML parsing, so load progress and completion events fire only
			// on the first load after a clean.
			if (sbesCache.ContainsKey(silverSolution.Configuration.ID))
			{
				return sbesCache[silverSolution.Configuration.ID];
			}
			List<XmlNode> nodeList = GetBusinessEntityNodes(silverSolution).Cast<XmlNode>().ToList();
			var list = new ConcurrentBag<SilverBusinessEntityEditModel>();
			var loadCount = 0;
			// The three related lists are fetched once, before the parallel loop, so each worker
			// only searches in-memory lists.
			var businessEntityList = businessEntityListEditService.GetList(silverSolution);
			var businessEntities = businessEntityEditService.GetList(silverSolution);
			var businessControllers = silverControllerEditService.GetControllersList(silverSolution);
			// When a node fails, its exception is logged and rethrown. Parallel.ForEach then
			// throws an AggregateException, so nothing is cached and OnLoadComplete is not raised.
			Parallel.ForEach(nodeList.Cast<XmlNode>(), node =>
			{
				try
				{
					XmlSerializer serializer = new XmlSerializer(typeof(SilverBusinessEntityEditModel));
					using (TextReader reader = new StringReader(node.OuterXml))
					{
						SilverBusinessEntityEditModel silverBusinessEntity = (SilverBusinessEntityEditModel)serializer.Deserialize(reader);
						silverBusinessEntity.BusinessEntity = businessEntities.FirstOrDefault(x => x.Name == silverBusinessEntity.BusinessEntityName);
						silverBusinessEntity.BusinessEntityList = businessEntityList.FirstOrDefault(x => x.Name == silverBusinessEntity.SilverBusinessEntityListName);
						// The owning controller is found by the entity name stored in the
						// controller's own SilverBusinessEntities element, and the link is set in
						// both directions.
						var controller = businessControllers.FirstOrDefault(x => x.SilverBusinessEntities.SilverBusinessEntity.Name == silverBusinessEntity.Name);
						if (controller != null)
						{
							controller.SilverBusinessEntity = silverBusinessEntity;
							silverBusinessEntity.SilverBusinessController = controller;
						}
						if (controller != null && controller.ChangeTracker is null)
						{
							// The controller gets a tracker first so that the entity can share it.
							controller.AttachTracker(new ChangeTracker(), true);
						}
						// Sharing the controller's tracker lets edits to an entity and its
						// controller be recorded together; an entity without a controller gets its
						// own tracker.
						silverBusinessEntity.AttachTracker(controller?.ChangeTracker ?? new ChangeTracker(), true);
						list.Add(silverBusinessEntity);

					}

					var loaded = Interlocked.Increment(ref loadCount);
					// Progress reports total and loaded counts; because it is raised from worker
					// threads, handlers may run concurrently and out of order, e.g. (10, 4) before
					// (10, 3).
					OnLoadProgress?.Invoke(nodeList.Count, loaded);
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
					throw;
				}
			});
			// Entities sharing a Name collapse to one, and which duplicate survives depends on bag
			// order; the list is then sorted by Name.
			var items = list
							.DistinctBy(x => x.Name)
							.OrderBy(x => x.Name)
							.ToList();
			if (sbesCache.ContainsKey(silverSolution.Configuration.ID))
			{
				sbesCache[silverSolution.Configuration.ID] = items;
			}
			else
			{
				sbesCache.Add(silverSolution.Configuration.ID, items);
			}
			OnLoadComplete?.Invoke();
			return items;
		}
		public XmlNodeList GetBusinessEntityNodes(SilverSolution solution)
		{
			return solution.ConfigurationManager.ConfigurationFile.DocumentElement.SelectNodes("SilverBusinessEntities/SilverBusinessEntity");
		}
		public SilverActionResult DeleteOrphanSbe(SilverSolution solution, string sbeName)
		{
			// An empty controller name is passed, so the entity is deleted without naming a
			// controller.
			var result = configurationMaintenance.DeleteSilverBusinessEntity(solution.ConfigurationManager.ConfigurationFile, "", sbeName);
			// The cache is cleared whether or not the delete succeeded.
			CleanCache(solution);
			if (result)
			{
				return new SilverActionResult(SilverActionResult.SilverActionsResults.Sucess, configurationMaintenance.Errors, sbeName + " removed successfully!", null);
			}
			else
				return new SilverActionResult(SilverActionResult.SilverActionsResults.Failure, configurationMaintenance.Errors, "Removal of SilverBusinessEntity:" + sbeName + " failed.", null);
		}
		/// <summary>
		/// Same as DeleteOrphanSbe but names the owning controller, and the maintenance Errors
		/// collection is returned in either result.
		/// </summary>
		public SilverActionResult Delete(SilverSolution solution, string silverBusinessController, string sbeName)
		{
			var result = configurationMaintenance.DeleteSilverBusinessEntity(solution.ConfigurationManager.ConfigurationFile, silverBusinessController, sbeName);
			CleanCache(solution);
			if (result)
			{
				return new SilverActionResult(SilverActionResult.SilverActionsResults.Sucess, configurationMaintenance.Errors, sbeName + " removed successfully!", null);
			}
			else
				return new SilverActionResult(SilverActionResult.SilverActionsResults.Failure, configurationMaintenance.Errors, "Removal of SilverBusinessEntity:" + sbeName + " failed.", null);
		}
		public void CleanCache(SilverSolution solution)
		{
			if (sbesCache.ContainsKey(solution.Configuration.ID))
			{
				sbesCache.Remove(solution.Configuration.ID);
			}
		}
	}
}
