/*
 * Loads, caches, clones and deletes business controller edit models taken from a solution's
 * configuration XML. GetControllersList deserializes each BusinessControllers/BusinessController
 * node on its own task, attaches a fresh change tracker to each, and caches the name-sorted list
 * per solution ID. Single-node lookups go straight to the XML through XPath, with names quoted by
 * XPathLiteral, and return new, uncached instances. Deletions go through IConfigurationMaintenance
 * and either drop the cache entry or edit the cached list in place. DeleteWithAllRelations also
 * raises OnBusinessEntityAffected so listeners can refresh dependent data.
 */
using Newtonsoft.Json;
using Silver.Application;
using Silver.Configuration;
using Silver.Core;
using Silver.Models.EditModel;
using Silver.Models.EditModel.Controller;
using Silver.Models.EditModel.SilverBusinessEntity;
using Silver.Models.ViewModels;
using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Serialization;

namespace Silver.Services.EditorServices
{
	public class SilverControllerEditService : ISilverControllerEditService
	{
		public event Action<SilverSolution>? OnBusinessEntityAffected;
		public event Action<SilverSolution>? OnBaseEntityAffected;
		public event Action<int, int>? OnLoadProgress;
		public event Action? OnLoadComplete;
		public Errors Errors { get; }
		/// <summary>
		/// Keyed by solution Configuration.ID; callers receive the cached list itself, so removing
		/// from it changes what later calls see.
		/// </summary>
		Dictionary<string, List<BusinessControllerEditModel>> controllersCache = new Dictionary<string, List<BusinessControllerEditModel>>();
		readonly IConfigurationMaintenance configurationMaintenance;
		public SilverControllerEditService(IConfigurationMaintenance configurationMaintenance)
		{
			this.configurationMaintenance = configurationMaintenance;
		}
		public BusinessControllerEditModel GetController(string solutionId, string controllerName)
		{
			var solution = SilverApplication.Instance.Solutions.FirstOrDefault(x => x.Configuration.ID == solutionId);
			return GetController(solution, controllerName);
		}
		/// <summary>
		/// Searches the cached list, so the returned instance is shared with other callers of
		/// GetControllersList.
		/// </summary>
		public BusinessControllerEditModel GetController(SilverSolution silverSolution, string controllerName)
		{
			var controllers = GetControllersList(silverSolution);
			return controllers.FirstOrDefault(x => x.Name == controllerName);
		}
		public XmlNodeList GetControllerNodes(SilverSolution silverSolution)
		{
			return silverSolution.ConfigurationManager.ConfigurationFile.DocumentElement.SelectNodes("BusinessControllers/BusinessController");
		}
		public XmlNode GetControllerNode(SilverSolution silverSolution, string controllerName)
		{
			return silverSolution.ConfigurationManager.ConfigurationFile.DocumentElement
				.SelectSingleNode($"//BusinessControllers/BusinessController[@name={XPathLiteral(controllerName)}]");
		}
		/// <summary>
		/// Each call yields a new model with its own tracker, detached from the cache.
		/// </summary>
		public BusinessControllerEditModel GetController(XmlNode node)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(BusinessControllerEditModel));
			using (TextReader reader = new StringReader(node.OuterXml))
			{
				BusinessControllerEditModel controller = (BusinessControllerEditModel)serializer.Deserialize(reader);
				controller.AttachTracker(new ChangeTracker(), true);
				return controller;
			}
		}
		public List<BusinessControllerEditModel> GetControllersList(SilverSolution silverSolution)
		{
			if (controllersCache.ContainsKey(silverSolution.Configuration.ID))
			{
				return controllersCache[silverSolution.Configuration.ID];
			}
			List<XmlNode> nodeList = GetControllerNodes(silverSolution).Cast<XmlNode>().ToList();
			var list = new ConcurrentBag<BusinessControllerEditModel>();
			var loadCount = 0;
			var tasks = new List<Task>();
			// One task per node; Task.WaitAll rethrows any task's exception as an
			// AggregateException, in which case nothing is cached and OnLoadComplete is not
			// raised.
			foreach (XmlNode node in nodeList)
			{
				tasks.Add(Task.Run(() =>
				{
					try
					{
						var controller = GetController(node);
						list.Add(controller);


						var loaded = Interlocked.Increment(ref loadCount);
						OnLoadProgress?.Invoke(nodeList.Count, loaded);
					}
					catch (Exception ex)
					{
						Console.WriteLine(ex.Message);
						throw;
					}
				}));
			}
			Task.WaitAll(tasks.ToArray()); // Wait for all tasks to finish

			// Sorted by Name before DistinctBy, which keeps the first of each name; the output
			// stays sorted.
			var items = list
							.OrderBy(x => x.Name)
							.DistinctBy(x => x.Name)
							.ToList();
			if (controllersCache.ContainsKey(silverSolution.Configuration.ID))
			{
				controllersCache[silverSolution.Configuration.ID] = items;
			}
			else
			{
				controllersCache.Add(silverSolution.Configuration.ID, items);
			}
			OnLoadComplete?.Invoke();
			return items;
		}
		public List<BusinessControllerEditModel> GetControllersList(string solutionId)
		{
			var solution = SilverApplication.Instance.Solutions.FirstOrDefault(x => x.Configuration.ID == solutionId);
			return GetControllersList(solution);

		}
		public async Task<List<SilverComboBoxModel>> GetGroupsAsync(SilverSolution solution)
		{
			return await Task.Run(() =>
			{
				return GetGroups(solution);
			});
		}
		public List<SilverComboBoxModel> GetGroups(SilverSolution solution)
		{
			var groupNodes = solution.ConfigurationManager.ConfigurationFile.DocumentElement
				.SelectNodes($"//BusinessControllers/BusinessController/@group");

			// Each distinct group attribute value becomes both fields of a combo box item.
			return groupNodes.Cast<XmlNode>()
					.Select(node => node.Value)
					.Distinct()
					.Select(x => new SilverComboBoxModel(x, x))
					.ToList();
		}
		public bool Delete(string solutionId, string controllerName)
		{
			var solution = SilverApplication.Instance.Solutions.FirstOrDefault(x => x.Configuration.ID == solutionId);
			return Delete(solution, controllerName);
		}
		public bool Delete(SilverSolution solution, string controllerName)
		{
			// The cache entry is dropped regardless of the result, forcing a reload on the next
			// list request.
			var result = configurationMaintenance.DeleteBusinessController(solution.ConfigurationManager.ConfigurationFile, controllerName);

			CleanCache(solution);

			return result;
		}
		public List<string> GetControllersName(SilverSolution solution)
		{
			var nameNodes = solution.ConfigurationManager.ConfigurationFile.SelectNodes($"//BusinessControllers/BusinessController/@name");

			return nameNodes.Cast<XmlNode>()
						.Select(node => node.Value)
						.Distinct().ToList();
		}
		/// <summary>
		/// Finds the controller whose SilverBusinessEntities element names this entity and returns
		/// a freshly deserialized model, or null when none matches.
		/// </summary>
		public BusinessControllerEditModel GetControllerBySBEName(SilverSolution solution, string SbeName)
		{
			var node = solution.ConfigurationManager.ConfigurationFile
				.SelectSingleNode($"//BusinessControllers/BusinessController[SilverBusinessEntities/SilverBusinessEntity/@name = {XPathLiteral(SbeName)}]");
			return node == null ? null : GetController(node);
		}
		public SilverActionResult DeleteWithAllRelationsTestRun(SilverSolution solution, string controllerName)
		{
			// Passes true as the last argument where DeleteWithAllRelations passes false; success
			// is judged only by whether the maintenance Errors collection is non-empty, and the
			// cache is untouched.
			var result = configurationMaintenance.DeleteBusinessControllerAll(solution.ConfigurationManager.ConfigurationFile, controllerName, true);
			if (configurationMaintenance.Errors.Count > 0)
			{
				return new SilverActionResult(SilverActionResult.SilverActionsResults.Failure, configurationMaintenance.Errors, result, null);
			}
			else
				return new SilverActionResult(SilverActionResult.SilverActionsResults.Sucess, configurationMaintenance.Errors, result, null);
		}
		public SilverActionResult DeleteWithAllRelations(SilverSolution solution, string controllerName)
		{
			var result = configurationMaintenance.DeleteBusinessControllerAll(solution.ConfigurationManager.ConfigurationFile, controllerName, false);
			if (configurationMaintenance.Errors.Count > 0)
			{
				return new SilverActionResult(SilverActionResult.SilverActionsResults.Failure, configurationMaintenance.Errors, result, null);
			}
			else
			{
				// On success the controller is removed from the cached list in place rather than
				// clearing the cache. If nothing was cached, this reloads from the already edited
				// file.
				var ctrls = GetControllersList(solution);
				var ctrl = ctrls.FirstOrDefault(x => x.Name == controllerName);
				if (ctrl is not null)
				{
					ctrls.Remove(ctrl);
				}
				OnBusinessEntityAffected?.Invoke(solution);
				return new SilverActionResult(SilverActionResult.SilverActionsResults.Sucess, configurationMaintenance.Errors, result, null);
			}

		}
		public BusinessControllerEditModel CloneController(SilverSolution solution, BusinessControllerEditModel model, string? suggestedName, string? sbeName)
		{

			// A JSON round trip gives a deep copy. Ignoring reference loops drops the
			// controller–entity back-reference, which is rebuilt below.
			string json = JsonConvert.SerializeObject(model, new JsonSerializerSettings
			{
				ReferenceLoopHandling = ReferenceLoopHandling.Ignore
			});

			BusinessControllerEditModel cloned = JsonConvert.DeserializeObject<BusinessControllerEditModel>(json);
			cloned.AttachTracker(new ChangeTracker(), true);


			if (suggestedName is null)
			{

				// Unique names are checked against Name only. For "Orders", "Orders_Cloned" is
				// tried; if taken, "Orders_Cloned_1", then "Orders_Cloned_1_2", since each suffix
				// is appended to the previous name. UiName gets the same suffixes.
				cloned.Name = model.Name + "_Cloned";
				cloned.UiName = model.UiName + "_Cloned";

				var i = 1;
				var ctrls = GetControllersList(solution);
				while (ctrls.Any(x => x.Name == cloned.Name))
				{
					cloned.Name = $"{cloned.Name}_{i}";
					cloned.UiName = $"{cloned.UiName}_{i}";
					i++;
				}
			}
			else
			{
				// A suggested name is used for both names as is, without a uniqueness check.
				cloned.Name = suggestedName;
				cloned.UiName = suggestedName;
			}


			string jsonSbe = JsonConvert.SerializeObject(model.SilverBusinessEntity, new JsonSerializerSettings
			{
				ReferenceLoopHandling = ReferenceLoopHandling.Ignore
			});

			SilverBusinessEntityEditModel clonedSbe = JsonConvert.DeserializeObject<SilverBusinessEntityEditModel>(jsonSbe);
			// The cloned entity shares the cloned controller's tracker and defaults to the
			// controller's name unless sbeName is given.
			clonedSbe.AttachTracker(cloned.ChangeTracker, true);
			clonedSbe.Name = cloned.Name;

			if (sbeName is not null)
				clonedSbe.Name = sbeName;


			cloned.SilverBusinessEntity = clonedSbe;
			clonedSbe.SilverBusinessController = cloned;
			// Keeps the controller's stored entity reference name in step with the cloned entity,
			// as name-based lookups such as GetControllerBySBEName depend on it.
			cloned.SilverBusinessEntities.SilverBusinessEntity.Name = clonedSbe.Name;

			return cloned;
		}

		public void CleanCache(SilverSolution solution)
		{
			if (controllersCache.ContainsKey(solution.Configuration.ID))
			{
				controllersCache.Remove(solution.Configuration.ID);
			}
		}

		/// <summary>
		/// XPath 1.0 string literals have no escape character, so a value with one quote kind is
		/// wrapped in the other. A value with both is split with concat: a'b"c becomes
		/// concat('a',"'",'b"c'); null becomes the empty literal ''.
		/// </summary>
		static string XPathLiteral(string? value)
		{
			if (value is null)
				return "''";
			if (!value.Contains('\''))
				return "'" + value + "'";
			if (!value.Contains('"'))
				return "\"" + value + "\"";
			return "concat('" + value.Replace("'", "',\"'\",'") + "')";
		}
	}
}
