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
		Dictionary<string, List<SilverBusinessEntityEditModel>> sbesCache = new Dictionary<string, List<SilverBusinessEntityEditModel>>();
		readonly IConfigurationMaintenance cm;
		private readonly IBusinessEntityEditService businessEntityEs;
		private readonly IBusinessEntityListEditService businessEntityListEs;
		private readonly ISilverControllerEditService silverControlerES;
		public SilverBusinessEntityEditService(IConfigurationMaintenance cm, IBusinessEntityEditService businessEntityEs, IBusinessEntityListEditService businessEntityListEs, ISilverControllerEditService silverControlerES)
		{
			this.cm = cm;
			this.businessEntityEs = businessEntityEs;
			this.businessEntityListEs = businessEntityListEs;
			this.silverControlerES = silverControlerES;

		}
		public List<SilverBusinessEntityEditModel> GetList(string solutionId)
		{
			var solution = SilverApplication.Instance.Solutions.FirstOrDefault(x => x.Configuration.ID == solutionId);
			return GetList(solution);
		}
		public List<SilverBusinessEntityEditModel> GetList(SilverSolution silverSolution)
		{
			if (sbesCache.ContainsKey(silverSolution.Configuration.ID))
			{
				return sbesCache[silverSolution.Configuration.ID];
			}
			List<XmlNode> nodeList = GetBusinessEntityNodes(silverSolution).Cast<XmlNode>().ToList();
			var list = new ConcurrentBag<SilverBusinessEntityEditModel>();
			var loadCount = 0;
			var businessEntityList = businessEntityListEs.GetList(silverSolution);
			var businessEntities = businessEntityEs.GetList(silverSolution);
			var businessControllers = silverControlerES.GetControllersList(silverSolution);
			Parallel.ForEach(nodeList.Cast<XmlNode>(), node =>
			{
				try
				{
					XmlSerializer serializer = new XmlSerializer(typeof(SilverBusinessEntityEditModel));
					using (TextReader reader = new StringReader(node.OuterXml))
					{
						SilverBusinessEntityEditModel serializedObject = (SilverBusinessEntityEditModel)serializer.Deserialize(reader);
						serializedObject.BusinessEntity = businessEntities.FirstOrDefault(x => x.Name == serializedObject.BusinessEntityName);
						serializedObject.BusinessEntityList = businessEntityList.FirstOrDefault(x => x.Name == serializedObject.SilverBusinessEntityListName);
						var bc = businessControllers.FirstOrDefault(x => x.SilverBusinessEntities.SilverBusinessEntity.Name == serializedObject.Name);
						if (bc != null)
						{
							bc.SilverBusinessEntity = serializedObject;
							serializedObject.SilverBusinessController = bc;
						}
						if (bc != null && bc.ChangeTracker is null)
						{
							bc.AttachTracker(new ChangeTracker(), true);
						}
						serializedObject.AttachTracker(bc?.ChangeTracker ?? new ChangeTracker(), true);
						list.Add(serializedObject);

					}

					loadCount++;
					OnLoadProgress?.Invoke(nodeList.Count, loadCount);
				}
				catch (Exception ex)
				{
					Console.WriteLine(ex.Message);
					throw;
				}
			});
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
			var serviceNodes = solution.ConfigurationManager.ConfigurationFile.DocumentElement.SelectNodes("SilverBusinessEntities/SilverBusinessEntity");
			return serviceNodes;
		}
		public SilverActionResult DeleteOrphanSbe(SilverSolution solution, string sbeName)
		{
			var result = cm.DeleteSilverBusinessEntity(solution.ConfigurationManager.ConfigurationFile, "", sbeName);
			CleanCache(solution);
			if (result)
			{
				return new SilverActionResult(SilverActionResult.SilverActionsResults.Sucess, cm.Errors, sbeName + " removed successfully!", null);
			}
			else
				return new SilverActionResult(SilverActionResult.SilverActionsResults.Failure, cm.Errors, "Removal of SilverBusinessEntity:" + sbeName + " failed.", null);
		}
		public SilverActionResult Delete(SilverSolution solution, string silverBusinessController, string sbeName)
		{
			var result = cm.DeleteSilverBusinessEntity(solution.ConfigurationManager.ConfigurationFile, silverBusinessController, sbeName);
			CleanCache(solution);
			if (result)
			{
				return new SilverActionResult(SilverActionResult.SilverActionsResults.Sucess, cm.Errors, sbeName + " removed successfully!", null);
			}
			else
				return new SilverActionResult(SilverActionResult.SilverActionsResults.Failure, cm.Errors, "Removal of SilverBusinessEntity:" + sbeName + " failed.", null);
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
