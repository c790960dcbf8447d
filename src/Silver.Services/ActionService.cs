using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json;
using Silver.Application;
using Silver.BusinessEntities;
using Silver.Configuration;
using Silver.Core;
using Silver.Extensions;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.SilverModels;
using Silver.Models.ViewModels;
using Silver.Security;

namespace Silver.Services
{
	/// <summary>
	/// This service will handle all action related operations like save,start,evaluate conditions
	/// </summary>
	public class ActionService : IActionService
	{
		private IUserService userService;

		private readonly ISolutionService _solutionService;

		/// <summary>
		/// Json Serializer which needs to convert and action object (Which has interface props) which other serializer cannot serilize
		/// </summary>
		private readonly JsonSerializerSettings jsonSettings;
		private readonly IValueEvaluatorService valueEvaluatorService;

		private readonly IServiceProvider serviceProvider;

		private readonly IControllerService controllerService;
		private readonly NavigationManager navManager;

		private readonly IActionQueueService actionQueueService;

		/// <summary>
		/// Error Class which contains a list of errors
		/// </summary>
		public Errors Errors { get; set; }
		/// <summary>
		/// Event is fired when action need to reload the interface
		/// </summary>
		public event Action OnRefreshRequest;
		/// <summary>
		/// Event is fired when action is start\stop execution
		/// </summary>
		public event Action<bool, string, Guid, System.Threading.CancellationTokenSource?> OnLoading;
		/// <summary>
		/// Event is fired when action has a thread which need to pause and wait for user confirm 
		/// </summary>
		public event Action<AlertAction, System.Threading.Tasks.TaskCompletionSource<bool>, System.Threading.CancellationTokenSource?> OnConfirmActionRequest;
		/// <summary>
		/// Event is fired when ActionHandler is ready to save a file
		/// </summary>
		public event Action<Guid, string, byte[], System.Threading.Tasks.TaskCompletionSource<bool>, System.Threading.CancellationTokenSource?> OnDownloadFile;
		/// <summary>
		/// Event is fired when action has a thread which need to pause and wait for user input
		/// </summary>
		public event Action<string, InputAction, System.Threading.Tasks.TaskCompletionSource<bool>, System.Threading.CancellationTokenSource?> OnInputActionRequest;
		/// <summary>
		/// Action for the application to handle SBE form submit action
		/// </summary>
		public event Action<string, SilverActionRequest, System.Threading.Tasks.TaskCompletionSource<SilverActionResult>, System.Threading.CancellationTokenSource?> OnSbeFormSubmit;

		/// <summary>
		/// Enable full debug mode (Could result to long running action)
		/// </summary>
        public bool EnableDebug { get; set; }

		/// <summary>
		/// In the future, this will define the debug mode delay between each step.
		/// </summary>
        public int DebugDelay { get; set; }

		/// <summary>
		/// Action will run if alert "Performed action" has been changed on UI and there is no reason to save unnessacary data
		/// </summary>
        public System.Action ActionsChanged { get; set; }

		public ActionService(IUserService userService, ISolutionService solutionService,
			JsonSerializerSettings jsonSettings, IValueEvaluatorService valueEvaluatorService,
			IServiceProvider serviceProvider, IControllerService controllerService,
			NavigationManager navManager, IActionQueueService actionQueueService)
		{
			this.userService = userService;
			_solutionService = solutionService;
			this.jsonSettings = jsonSettings;
			this.valueEvaluatorService = valueEvaluatorService;
			this.serviceProvider = serviceProvider;
			this.controllerService = controllerService;
			this.navManager = navManager;
			this.actionQueueService = actionQueueService;
		}

		/// <summary>
		/// Convert all actions in List<IAction> to a zip archive
		/// Each action become a json file in the archive
		/// The file name is taken from the action name
		/// </summary>
		/// <param name="actions">Actions to convert</param>
		public async Task<byte[]> ConvertToJsonListData(List<IAction> actions)
		{
			// Null entries in the list are skipped; a null list throws.
			ArgumentNullException.ThrowIfNull(actions);

			await using var output = new MemoryStream();
			// leaveOpen is true so output can still be read after the archive is disposed. The
			// archive must be disposed first, because the zip directory is only written then.
			using (var archive = new ZipArchive(output, ZipArchiveMode.Create, true))
			{
				var usedNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

				foreach (var action in actions)
				{
					if (action == null)
						continue;

					// Characters not allowed in file names become '_', and a null or blank name
					// becomes "action".
					var baseName = string.Concat(
						(action.Name ?? "action").Select(character =>
							Path.GetInvalidFileNameChars().Contains(character) ? '_' : character));

					if (string.IsNullOrWhiteSpace(baseName))
						baseName = "action";

					var entryName = baseName + ".json";

					// Names are compared ignoring case, so "Send", "send" and "Send" become
					// Send.json, send-2.json and Send-3.json.
					var suffix = 2;

					while (!usedNames.Add(entryName))
						entryName = $"{baseName}-{suffix++}.json";

					var entry = archive.CreateEntry(entryName, CompressionLevel.Fastest);

					// The entry stream and writer are disposed at the end of each pass. This is
					// required because a zip being created allows only one open entry at a time.
					await using var entryStream = entry.Open();

					// Files are written as UTF-8 without a byte order mark.
					await using var writer = new StreamWriter(entryStream, new UTF8Encoding(false));

					// Serializing as IAction lets type-name settings in jsonSettings describe the
					// concrete type at the root, which ConvertJsonFilesToAction relies on to
					// rebuild it.
					var json = JsonConvert.SerializeObject(
						action,
						typeof(IAction),
						jsonSettings);

					await writer.WriteAsync(json);
				}
			}

			return output.ToArray();
		}


		/// <summary>
		/// Extract all json files content from a given archive path
		/// </summary>
		/// <param name="archivePath">Path to the archive</param>
		/// <returns>List of json file which contains action content</returns>
		public List<string> ExtractJsonFiles(string archivePath)
		{
			// Null, empty or blank paths throw an ArgumentException.
			ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);

			var files = new List<string>();

			using var archive = ZipFile.OpenRead(archivePath);

			// Only entries ending in ".json" are read, in any letter case and any folder; other
			// entries are ignored.
			foreach (var entry in archive.Entries
						 .Where(entry => entry.FullName.EndsWith(
							 ".json",
							 StringComparison.OrdinalIgnoreCase)))
			{
				// The 501st JSON entry throws, so at most 500 files are returned.
				if (files.Count >= 500)
				{
					throw new InvalidDataException(
						$"Action archive contains more than {500} JSON files.");
				}

				// Length is the uncompressed size. The limit is 4 × 1024 × 1024 = 4,194,304 bytes
				// per entry.
				if (entry.Length > 4 * 1024 * 1024)
				{
					throw new InvalidDataException(
						$"Action file '{entry.Name}' exceeds the size limit.");
				}

				// A byte order mark, if present, picks the encoding; otherwise UTF-8 is used.
				using var reader = new StreamReader(
					entry.Open(),
					Encoding.UTF8,
					detectEncodingFromByteOrderMarks: true);

				files.Add(reader.ReadToEnd());
			}

			return files;
		}

		/// <summary>
		/// Convert a list of json string to List<IAction>
		/// IAction can handle all action type (The list has interface member)
		/// </summary>
		/// <param name="jsonFiles">Json string array to convert to action</param>
		/// <returns>List<IAction> the represent all the actions</returns>
		public List<IAction> ConvertJsonFilesToAction(List<string> jsonFiles)
		{
			ArgumentNullException.ThrowIfNull(jsonFiles);

			// A file whose JSON is null throws, and one bad file fails the whole list.
			return jsonFiles
				.Select(json =>
					JsonConvert.DeserializeObject<IAction>(json, jsonSettings)
					?? throw new JsonSerializationException(
						"The action JSON did not contain an action."))
				.ToList();
		}

		/// <summary>
		/// Get all the user action in the Silver Solution which related to controllerName (SBE)
		/// </summary>
		/// <param name="solution">Silver solution</param>
		/// <param name="controllerName">The name of the SBE or Custom Controller</param>
		public List<UserAction> GetUserActions(SilverSolution solution, string controllerName)
		{
			var solutionConfiguration = _solutionService.GetSolutionConfigurations(solution);
			var userActions = solutionConfiguration.Actions.OfType<UserAction>().ToList();
			// The controller name must match exactly.
			return userActions.Where(x => x.TargetController == controllerName).ToList();
		}

		/// <summary>
		/// Get all the event actions in the Silver Solution 
		/// </summary>
		/// <param name="solution">Silver solution</param>
		public List<EventAction> GetEventActions(SilverSolution solution)
		{
			var solutionConfiguration = _solutionService.GetSolutionConfigurations(solution);
			return solutionConfiguration.Actions.OfType<EventAction>().ToList();
		}

		/// <summary>
		/// Get all the event actions in the Silver Solution related to sbe
		/// </summary>
		public List<EventAction> GetEventActions(SilverSolution solution, SilverBusinessEntity sbe)
		{
			var eventActions = GetEventActions(solution);
			return eventActions.Where(x => x.TargetController == sbe.Name).ToList();
		}

		/// <summary>
		/// Get all the event that related to sbe and specific event type (BeforeChanged , CheckConstraints ...)
		/// </summary>
		public List<EventAction> GetEventActions(SilverSolution solution, SilverBusinessEntity sbe, EventActionType type)
		{
			var eventActions = GetEventActions(solution, sbe);
			return eventActions.Where(x => x.EventType == type).ToList();
		}

		/// <summary>
		/// Get all the background worker actions for the solution
		/// </summary>
		/// <param name="solution">Silver solution</param>
		public List<BackgroundAction> GetBackgroundActions(SilverSolution solution)
		{
			var solutionConfiguration = _solutionService.GetSolutionConfigurations(solution);
			return solutionConfiguration.Actions.OfType<BackgroundAction>().ToList();
		}

		/// <summary>
		/// Get all the method actions for the given solution 
		/// </summary>
		/// <param name="solution">Silver Solution</param>
		public List<MethodAction> GetMethodActions(SilverSolution solution)
		{
			var solutionConfiguration = _solutionService.GetSolutionConfigurations(solution);
			return solutionConfiguration.Actions.OfType<MethodAction>().ToList();
		}

		/// <summary>
		/// Save modify action to db
		/// A published action is validated before save
		/// Cached results of a saved method are cleared
		/// </summary>
		/// <param name="solution">Silver Solution</param>
		/// <param name="action">Action (method, event, user or background worker) to save</param>
		public async Task SaveAction(SilverSolution solution, IAction action)
		{
			// Only published starting actions are validated. Error or Critical results block the
			// save; warnings do not.
			if (action is IStartingAction startingAction && startingAction.Published)
			{
				var actionValidationResults = ValidateAction(solution, action);

				if (actionValidationResults.Any(result => result.Errors.Any(error => error.ErrorType == ErrorType.Error || error.ErrorType is ErrorType.Critical)))
				{
					throw new InvalidOperationException("The published action cannot be saved because it has validation errors.");
				}
			}

			var solutionConfiguration = _solutionService.GetSolutionConfigurations(solution);
			var actionInJson = solutionConfiguration.Actions.FirstOrDefault(x => x.ActionId == action.ActionId);
			// An existing action is replaced in place, so its position in the list is kept; a new
			// one is appended.
			if (actionInJson != null)
			{
				var index = solutionConfiguration.Actions.IndexOf(actionInJson);
				solutionConfiguration.Actions[index] = action;
			}
			else
			{
				solutionConfiguration.Actions.Add(action);
			}


			// Cached results of this method are dropped, so later calls run the saved version.
			// This takes the same lock RunMethodAction uses on this list.
			if (action is MethodAction methodAction)
			{
				lock (actionQueueService.CachedReturnActions)
					actionQueueService.CachedReturnActions.RemoveAll(cached => cached.MethodActionId == methodAction.ActionId);
			}

			_solutionService.SaveSolutionConfigurations(solution, solutionConfiguration);
		}

		/// <summary>
		/// Validate the given action has no error or warnings
		/// </summary>
		public List<SilverActionResult> ValidateAction(SilverSolution solution, IAction action)
		{
			var validationResults = action.ValidateAll();

			var solutionConfiguration = _solutionService.GetSolutionConfigurations(solution);
			var methodActions = solutionConfiguration.Actions.OfType<MethodAction>().ToList();

			foreach (var methodCaller in action.GetChildrenOfType<MethodCallerAction>())
			{
				// A caller that does not wait cannot receive return values, so a method with
				// return variables requires waiting. A caller whose method is not found gets no
				// error here.
				if (methodCaller.WaitForCompletion) continue;

				var method = methodActions.FirstOrDefault(method => method.ActionId == methodCaller.MethodId);

				if (method?.ReturnVariablesMeta?.Count > 0)
				{
					var result = new SilverActionResult();
					result.Errors.Add(
						new Error(
							$"Method caller '{methodCaller.Name}' must wait for completion because method '{method.Name}' has return values.",
							methodCaller.ActionId));

					validationResults.Add(result);
				}
			}

			foreach (var userAction in action.GetChildrenOfType<UserAction>())
			{
				ValidateUserActionMethodCaller(validationResults, userAction.VisibilityMethod, nameof(userAction.VisibilityMethod), methodActions);
				ValidateUserActionMethodCaller(validationResults, userAction.EnableMethod, nameof(userAction.EnableMethod), methodActions);
			}

			return validationResults;
		}

		private static void ValidateUserActionMethodCaller(List<SilverActionResult> validationResults,
			MethodCallerAction? methodCaller, string propertyName, List<MethodAction> methodActions)
		{
			// A null or inactive caller is not checked. A result is added only when it holds
			// errors.
			if (methodCaller == null || !methodCaller.IsActive) return;

			var result = new SilverActionResult();
			var method = methodActions.FirstOrDefault(method => method.ActionId == methodCaller.MethodId);

			if (method == null)
			{
				result.Errors.Add(new Error($"{propertyName} references a method that does not exist in this solution.", methodCaller.ActionId));
			}
			else if (!method.Published)
			{
				result.Errors.Add(new Error($"{propertyName} references a method that is not published.", methodCaller.ActionId));
			}
			else
			{
				UserAction.ValidateBooleanMethodCaller(result, methodCaller, propertyName, method.ReturnVariablesMeta);
			}

			if (result.Errors.Count > 0)
			{
				validationResults.Add(result);
			}
		}

		/// <summary>
		/// Save action as with new name to db
		/// </summary>
		/// <param name="solution">Silver Solution</param>
		/// <param name="action">Action (method, event, user or background worker) to save</param>
		/// <param name="newName">The new name for action to save with</param>
		public async Task<IAction> SaveAs(SilverSolution solution, IAction action, string newName)
		{
			var actionJson = JsonConvert.SerializeObject(action, jsonSettings);

			var solutionConfiguration = _solutionService.GetSolutionConfigurations(solution);


			// The JSON text is edited directly: every occurrence of each child ActionId string is
			// replaced with a new GUID, so the copy gets fresh ids.
			var subActionsList = action.GetAllChildActions();
			foreach (var child in subActionsList)
				actionJson = actionJson.Replace(child.ActionId, Guid.NewGuid().ToString());

			IAction newAction = null;

			switch (action)
			{
				case UserAction:
					newAction = JsonConvert.DeserializeObject<UserAction>(actionJson, jsonSettings);

					break;
				case MethodAction:
					newAction = JsonConvert.DeserializeObject<MethodAction>(actionJson, jsonSettings);

					break;
				case EventAction:
					newAction = JsonConvert.DeserializeObject<EventAction>(actionJson, jsonSettings);

					break;
				case BackgroundAction:
					newAction = JsonConvert.DeserializeObject<BackgroundAction>(actionJson, jsonSettings);

					break;
			}

			// The copy is inserted right after the original. If the original is not in the list,
			// IndexOf gives -1 and the copy goes first.
			var index = solutionConfiguration.Actions.IndexOf(action);

			newAction.Name = newName;

			// A copy always starts unpublished, so it is not validated on save until it is
			// published.
			if (newAction is IStartingAction startingAction && startingAction.Published)
			{
				startingAction.Published = false;
			}

			solutionConfiguration.Actions.Insert(index + 1, newAction);

			_solutionService.SaveSolutionConfigurations(solution, solutionConfiguration);

			return newAction;
		}

		/// <summary>
		/// Import action to db
		/// Warning , if action with same id exist , will propt an error for user
		/// </summary>
		/// <param name="solution">Silver Solution</param>
		/// <param name="actionJson">The json action data </param>
		/// <param name="overwrite">Ignore error and overwrite action (add default)</param>
		public async Task<SilverActionResult> ImportAction(SilverSolution solution, string actionJson, bool overwrite = false)
		{
			var actionResult = new SilverActionResult();
			try
			{
				var newAction = JsonConvert.DeserializeObject<IAction>(actionJson, jsonSettings);
				var solutionConfiguration = _solutionService.GetSolutionConfigurations(solution);

				var actionInDb = solutionConfiguration.Actions.FirstOrDefault(x => x.ActionId == newAction.ActionId);
				// An existing id gives an Error result unless overwrite is set, in which case the
				// action is replaced in place.
				if (actionInDb != null)
				{
					if (overwrite)
					{
						var index = solutionConfiguration.Actions.IndexOf(actionInDb);
						solutionConfiguration.Actions[index] = newAction;
					}
					else
					{
						actionResult.Result = SilverActionResult.SilverActionsResults.Error;
						actionResult.SetError(new Error("Action already exists"));
						return actionResult;
					}
				}
				else
				{
					solutionConfiguration.Actions.Add(newAction);
				}

				_solutionService.SaveSolutionConfigurations(solution, solutionConfiguration);
				actionResult.Result = SilverActionResult.SilverActionsResults.Success;
			}
			catch (Exception e)
			{
				// Any exception, including malformed JSON, comes back as a Failed result with its
				// message instead of being thrown.
				actionResult.Result = SilverActionResult.SilverActionsResults.Failed;
				actionResult.SetError(new Error(e.Message));
			}

			return actionResult;
		}

		/// <summary>
		/// Clone action with new action Id
		/// </summary>
		/// <param name="action">Action (method, event, user or background worker) to save</param>
		public IAction CloneAction(IAction action)
		{
			// A null action, or one of a type other than the four below, returns null.
			if (action is not null)
			{
				Console.WriteLine(("action cloned"));

				var actionJson = JsonConvert.SerializeObject(action, jsonSettings);
				// This uses the same id replacement as SaveAs, before the type-specific Clone.
				foreach (var child in action.GetAllChildActions())
					actionJson = actionJson.Replace(child.ActionId, Guid.NewGuid().ToString());
				action = (IAction)JsonConvert.DeserializeObject(actionJson, action.GetType(), jsonSettings);

				switch (action)
				{
					case UserAction:
						return (((UserAction)action).Clone(jsonSettings));
					case EventAction:
						return (((EventAction)action).Clone(jsonSettings));
					case MethodAction:
						return (((MethodAction)action).Clone(jsonSettings));
					case BackgroundAction:
						return (((BackgroundAction)action).Clone(jsonSettings));

				}
			}

			return null;
		}

		/// <summary>
		/// Check if user action is visible or hidden according to it's constraints
		/// </summary>
		/// <param name="solution">Silver Solution</param>
		/// <param name="userAction">the user action to check</param>
		/// <param name="be">The business entity to examine </param>
		public async Task<bool> EvaluateUserActionVisibility(SilverSolution solution, UserAction userAction,
			IBusinessEntity be)
		{
			// The evaluation works on a JSON copy because EvaluateConstraints overwrites the
			// constraint parameters it reads. The stored action's constraints stay unchanged.
			var userActionSerialized = JsonConvert.SerializeObject(userAction, jsonSettings);
			var deserializedUser = JsonConvert.DeserializeObject<UserAction>(userActionSerialized, jsonSettings);

			deserializedUser.LocalVariables = new List<ActionVariable>();
			// Only business entity locals are kept on the copy, each bound to be.
			foreach (var ipm in deserializedUser.GetLocalVariables())
			{
				var actionVariable = new ActionVariable(deserializedUser, ipm, "Local");
				if (ipm.Type == ActionVariableTypes.BusinessEntity)
				{
					actionVariable.Variable = be;
					deserializedUser.LocalVariables.Add(actionVariable);
				}
			}

			var businessEntityVariableName = $"Local:BusinessEntity:{userAction.TargetController}";
			// The entity variable on the original action is replaced, not duplicated: RemoveAll
			// leaves none, so the Add below always runs. EvaluateConstraints resolves Local
			// parameters through this original action.
			userAction.LocalVariables.RemoveAll(variable => variable.Name == businessEntityVariableName);
			if (!userAction.LocalVariables.Any(variable => variable.Name == businessEntityVariableName))
			{
				userAction.LocalVariables.Add(new ActionVariable(userAction, businessEntityVariableName, be, ActionVariableTypes.BusinessEntity));
			}
			var visibleByEvaluation = EvaluateConstraints(solution,deserializedUser.VisibleConstraints, be,userAction);

			// The visibility method runs only when the constraints pass, and a false result hides
			// the action.
			if (visibleByEvaluation)
			{
				if (deserializedUser.VisibilityMethod is { IsActive: true })
				{
					var methodEvaluator = serviceProvider.GetRequiredService<IMethodEvaluator>();
					var visibilityMethodResult = await methodEvaluator.RunMethodCaller<bool>(new BusinessEntityMethodEvaluatorContext(be), deserializedUser.VisibilityMethod, "visibility method");
					if (!visibilityMethodResult)
						return false;
				}
			}

			return visibleByEvaluation;
		}

		/// <summary>
		/// Check if user action is enable or disable according to it's constraints
		/// </summary>
		/// <param name="solution">Silver Solution</param>
		/// <param name="userAction">the user action to check</param>
		/// <param name="be">The business entity to examine </param>
		public async Task<bool> EvaluateUserActionEnable(SilverSolution solution, UserAction userAction, IBusinessEntity be)
		{
			// A hidden action is always disabled.
			if (!await EvaluateUserActionVisibility(solution, userAction, be)) return false;

			// This repeats the copy and variable setup of EvaluateUserActionVisibility, for the
			// same reason.
			var userActionSerialized = JsonConvert.SerializeObject(userAction, jsonSettings);
			var deserializedUser = JsonConvert.DeserializeObject<UserAction>(userActionSerialized, jsonSettings);

			deserializedUser.LocalVariables = new List<ActionVariable>();
			foreach (var ipm in deserializedUser.GetLocalVariables())
			{
				var actionVariable = new ActionVariable(deserializedUser, ipm, "Local");
				if (ipm.Type == ActionVariableTypes.BusinessEntity)
				{
					actionVariable.Variable = be;
					deserializedUser.LocalVariables.Add(actionVariable);
				}
			}

			var businessEntityVariableName = $"Local:BusinessEntity:{userAction.TargetController}";
			userAction.LocalVariables.RemoveAll(variable => variable.Name == businessEntityVariableName);
			if (!userAction.LocalVariables.Any(variable => variable.Name == businessEntityVariableName))
			{
				userAction.LocalVariables.Add(new ActionVariable(userAction, businessEntityVariableName, be, ActionVariableTypes.BusinessEntity));
			}

			if (!EvaluateConstraints(solution, deserializedUser.EnableConstraints, be, userAction))
				return false;

			// An active enable method decides the result; otherwise passing constraints enable the
			// action.
			if (deserializedUser.EnableMethod is { IsActive: true })
			{
				var methodEvaluator = serviceProvider.GetRequiredService<IMethodEvaluator>();
				return await methodEvaluator.RunMethodCaller<bool>(new BusinessEntityMethodEvaluatorContext(be), deserializedUser.EnableMethod, "enable method");
			}

			return true;
		}

		/// <summary>
		/// Apply constraint and return True or False if apply by BE
		/// </summary>
		/// <param name="constraintEditModel">Constraint to evaluate</param>
		/// <param name="be">Business entity to operate on </param>
		/// <param name="action">Action which the contraint was evaluate upon</param>
		public bool EvaluateConstraints(SilverSolution solution,ConstraintsEditModel constraintEditModel, IBusinessEntity be, IAction action)
		{
			// Each parameter is resolved and then rewritten in place as a Value parameter holding
			// its result; for example, an SbeProperty "Status" becomes Value "Open". A second call
			// on the same model therefore reuses the first results, which is why callers pass a
			// copy.
			for (var i = 0; i < constraintEditModel.Constraint.Count; i++)
			{
				var c = constraintEditModel.Constraint[i];

				switch (c.PropertyParameter.ParameterType)
				{
					case SilverParameterType.SbeProperty:
						c.PropertyParameter.Result = be.Property(c.PropertyParameter.Value).ValueToString;

						break;

					case SilverParameterType.Class:
					case SilverParameterType.Local:
					case SilverParameterType.Environment:
						c.PropertyParameter.Result = valueEvaluatorService.GetParameterValue(c.PropertyParameter,action);
						break;

					default:
						c.PropertyParameter.Result = c.PropertyParameter.Value;
						break;
				}

				c.PropertyParameter.ParameterType = SilverParameterType.Value;
				c.PropertyParameter.Value = c.PropertyParameter.Result.ToString();

				switch (c.PropertyValueParameter.ParameterType)
				{
					case SilverParameterType.SbeProperty:
						c.PropertyValueParameter.Result = be.Property(c.PropertyValueParameter.Value).ValueToString;
						break;

					case SilverParameterType.Class:
					case SilverParameterType.Local:
					case SilverParameterType.Environment:
						c.PropertyValueParameter.Result = valueEvaluatorService.GetParameterValue(c.PropertyValueParameter,action);
						break;

					default:
						c.PropertyValueParameter.Result = c.PropertyValueParameter.Value;
						break;
				}

				c.PropertyValueParameter.ParameterType = SilverParameterType.Value;
				c.PropertyValueParameter.Value = c.PropertyValueParameter.Result.ToString();
			}

			// All constraints are then evaluated together against be.
			var constraints = constraintEditModel.Constraint.Select(constEm => new Configuration.ConstraintBase(constEm)).ToList();

			var ce = new BusinessEntities.ConstraintEvaluator(constraints);
			var result = ce.Evaluate(be);

			return result;
		}
		
		/// <summary>
		/// Run a given user action on an sbe
		/// This method will create a new action handler (run unique id for debug)
		/// run the async RunAction
		/// </summary>
		/// <param name="solution">Silver Solution</param>
		/// <param name="userAction">the user action to check</param>
		/// <param name="businessEntity">The business entity to run on </param>
		public async Task RunUserAction(SilverSolution solution, UserAction userAction, IBusinessEntity businessEntity, Guid stateId)
		{
			try
			{
				// The handler runs a JSON copy. The original stays as StartingAction, whose
				// ActionId the form submit and input events report.
				var userActionSerialized = JsonConvert.SerializeObject(userAction, jsonSettings);
				var startingUserAction = JsonConvert.DeserializeObject<UserAction>(userActionSerialized, jsonSettings);

				var actionHandler = GetNewActionHandler(stateId);
				actionHandler.StartingAction = userAction;

				// #####################################################################################
				// For User Action if developer defined their local variable, 
				// the serialize will serilize only the metadata class, the value is always null
				// because of that , we clear it since the Local Variable come as a param for user action
				// ####################################################################################
				userAction.LocalVariables = new List<ActionVariable>();

				// ActionEnded runs on every path, so the queue entry is removed and the user's
				// debounce timer restarts. Cancellation is logged and not rethrown, so the caller
				// sees a normal finish; other exceptions are rethrown.
				try
				{
					actionHandler.BusinessEntity = businessEntity;
					await actionQueueService.StartAction(userService.GetLoggedInUser(null), actionHandler);
					await actionHandler.RunUserAction(solution, startingUserAction, businessEntity);
					await actionQueueService.ActionEnded(userService.GetLoggedInUser(null), actionHandler);
				}
				catch (OperationCanceledException e)
				{
					Console.WriteLine((e.Message));
					await actionQueueService.ActionEnded(userService.GetLoggedInUser(null), actionHandler);
					Console.WriteLine(("Task was cancelled."));
				}
				catch (Exception)
				{
					await actionQueueService.ActionEnded(userService.GetLoggedInUser(null), actionHandler);
					throw;
				}
			}
			catch (Exception e)
			{
				Console.WriteLine((e.Message));

				throw;
			}
		}

		/// <summary>
		/// Run a given background action
		/// This method will create a new action handler (run unique id for debug)
		/// run the async RunAction
		/// </summary>
		/// <param name="solution">Silver Solution</param>
		/// <param name="bgAction">Background action to start </param>
		public async Task RunBackgroundAction(SilverSolution solution, BackgroundAction bgAction)
		{
			try
			{
				var bgSerialized = JsonConvert.SerializeObject(bgAction, jsonSettings);
				var startingBgAction = JsonConvert.DeserializeObject<BackgroundAction>(bgSerialized, jsonSettings);
				// Background actions are not registered in the action queue, so they never appear
				// among a user's active actions.
				var actionHandler = GetNewActionHandler(Guid.NewGuid());

				await actionHandler.RunBackgroundAction(solution, startingBgAction);
			}
			catch (Exception e)
			{
				Console.WriteLine((e.Message));

				throw;
			}
		}
		/// <summary>
		/// Initialize a new actionhandler for the running user action
		/// This method add all events to actionHnadler (return data)
		/// When action handler need to call a method on action service (needs to notify ui layout)
		/// This method will start the flow
		/// </summary>
		public ActionHandler GetNewActionHandler(Guid stateID)
		{
			// Each handler has its own cancellation source, passed along with its confirm, input,
			// download and loading events so the UI can cancel that run alone.
			var cancellationTokenSource = new System.Threading.CancellationTokenSource();
			var actionHandler = new ActionHandler(serviceProvider, EnableDebug, DebugDelay, cancellationTokenSource);
			actionHandler.OnRefreshRequest += (() => { OnRefreshRequest?.Invoke(); });
			actionHandler.OnLoading += ((loadingState, message, ct) => { OnLoading?.Invoke(loadingState, message, stateID, ct); });
			actionHandler.OnConfirmRequest += ((x, y, ct) => { OnConfirmActionRequest?.Invoke(x, y, ct); });
			// StartingAction is read when the event is raised, not when the handler is wired, so
			// it must be set by then.
			actionHandler.OnSbeFormSubmit += ((x, y, ct) => { OnSbeFormSubmit?.Invoke(actionHandler.StartingAction.ActionId, x, y, ct); });

			actionHandler.OnInputRequest += ((x, y, ct) => { OnInputActionRequest?.Invoke(actionHandler.StartingAction.ActionId, x, y, ct); });
			actionHandler.OnDownloadFile += ((string title, byte[] file, TaskCompletionSource<bool> sourceTask, System.Threading.CancellationTokenSource? ct) => { OnDownloadFile?.Invoke(stateID, title, file, sourceTask, ct); });


			return actionHandler;
		}

		/// <summary>
		/// Return a Method action with a given id from the given Solution relateded silver temp folder
		/// </summary>
		/// <param name="solution">Silver Solution</param>
		/// <param name="methodId">The Id of the method to get </param>
		public MethodAction GetMethodAction(SilverSolution solution, string methodId, bool serialized = true)
		{
			var solutionmethodActions = GetMethodActions(solution);

			MethodAction method = solutionmethodActions.FirstOrDefault(x => x.ActionId == methodId);

			// With serialized true a copy is returned, so running it does not change the stored
			// configuration. An unknown id returns null.
			if (serialized)
			{
				var methodSerialized = JsonConvert.SerializeObject(method, jsonSettings);
				method = JsonConvert.DeserializeObject<MethodAction>(methodSerialized, jsonSettings);
			}

			return method;
		}

		/// <summary>
		/// Run a given method with the given input parameter for the given solution
		/// Each time a method is running , a new action handler is created to store the method "items" (pools and current variables)
		/// </summary>
		/// <param name="solution">Silver Solution to run the methodAction for</param>
		/// <param name="methodId">Id of the method to run </param>
		/// <param name="requiredActionVariables">List of input parameters for the method</param>
		/// <param name="actionHandler">If  i was passed it will use an already initialize action handler</param>
		/// <returns>ReturnAction - output(s) of the method </returns>
		public async Task<ReturnAction> RunMethodAction(SilverSolution solution, string methodId, List<ActionVariable> requiredActionVariables, ActionHandler actionHandler = null)
		{
			var method = GetMethodAction(solution, methodId, true);

			if(actionHandler == null)
				actionHandler = GetNewActionHandler(Guid.NewGuid());

			CachedReturnAction? cachedReturnAction = null;

			string? hashString = null;
			if(method.EnableCache)
			{
				// The cache key is the optional user id, the method id, then one hash per input:
				// each property string's hash for an entity, every property of every entity for a
				// list, and GetHashCode for other values. String hash codes vary between
				// processes, so keys only hold within this in-memory cache.
				StringBuilder hashingItems = new StringBuilder();
				if(method.CachingType == CachingType.UserBased)
					hashingItems.Append(userService.GetLoggedInUser(null).LoggedInUserID.ToString());

				hashingItems.Append(method.ActionId);

				foreach (var requireVariable in requiredActionVariables)
				{
					if (requireVariable.Variable is IBusinessEntity businessEntity)
					{
						foreach (BusinessEntityProperty prop in businessEntity.Properties)
						{
							hashingItems.Append(prop.ValueToString.GetHashCode().ToString());
						}
					} 
					else if (requireVariable.Variable is SilverBusinessEntityList sbel)
					{
						foreach (var sbe in sbel)
						{
							foreach (BusinessEntityProperty prop in sbe.Data.Properties)
							{
								hashingItems.Append(prop.ValueToString.GetHashCode().ToString());
							}
						}
					}

					else
					{
						hashingItems.Append(requireVariable.Variable?.GetHashCode().ToString());
					}
				}

				hashString = hashingItems.ToString();

				lock(actionQueueService.CachedReturnActions)
				{
					// Expired entries are purged on each lookup. A hit returns the same
					// ReturnAction instance to every caller.
					actionQueueService.CachedReturnActions.RemoveAll(cached => cached.ExpiresOn <= DateTime.UtcNow);
					cachedReturnAction = actionQueueService.CachedReturnActions.FirstOrDefault(cached => cached.HashId == hashString);
				}

				if (cachedReturnAction != null)
				{
					return cachedReturnAction.ReturnAction;
				}
			}

			// The run happens outside the lock, so two concurrent misses both run and both add
			// entries; lookups then return the one added first.
			var returnResult = await actionHandler.RunMethodAction(solution, method, requiredActionVariables);

			if (method.EnableCache)
			{
				lock (actionQueueService.CachedReturnActions)
				{
					// ExpiresOn is measured from when the run ends, not when it started.
					actionQueueService.CachedReturnActions.Add(new CachedReturnAction
					{
						MethodActionId = method.ActionId,
						HashId = hashString,
						ReturnAction = returnResult,
						ExpiresOn = DateTime.UtcNow.Add(method.CacheTime)
					});
				}
			}


			return returnResult;

		}

		/// <summary>
		/// Run a given method with the given input parameter for the given solution
		/// Each time a method is running , a new action handler is created to store the method "items" (pools and current variables)
		/// </summary>
		/// <param name="solution">Silver Solution to run the methodAction for</param>
		/// <param name="method">Method to run </param>
		/// <param name="requiredActionVariables">List of input parameters for the method</param>
		/// <param name="actionHandler">If  i was passed it will use an already initialize action handler</param>
		/// <returns>ReturnAction - output(s) of the method </returns>
		public async Task<ReturnAction> RunSubMethodAction(SilverSolution solution, MethodAction method, List<ActionVariable> requiredActionVariables, ActionHandler actionHandler = null)
		{
			// Unlike RunMethodAction, the method is used as passed, not copied. The key uses each
			// input's GetHashCode only, so entity inputs are keyed by their own hash rather than
			// their property values.
			if (actionHandler == null)
				actionHandler = GetNewActionHandler(Guid.NewGuid());

			CachedReturnAction? cachedReturnAction = null;

			string? hashString = null;
			if (method.EnableCache)
			{
				StringBuilder hashingItems = new StringBuilder();
				if (method.CachingType == CachingType.UserBased)
					hashingItems.Append(userService.GetLoggedInUser(null).LoggedInUserID.ToString());

				hashingItems.Append(method.ActionId);

				foreach (var requireVariable in requiredActionVariables)
					hashingItems.Append(requireVariable.Variable?.GetHashCode().ToString());

				hashString = hashingItems.ToString();

				lock (actionQueueService.CachedReturnActions)
				{
					actionQueueService.CachedReturnActions.RemoveAll(cached => cached.ExpiresOn <= DateTime.UtcNow);
					cachedReturnAction = actionQueueService.CachedReturnActions.FirstOrDefault(cached => cached.HashId == hashString);
				}

				if (cachedReturnAction != null)
				{
					return cachedReturnAction.ReturnAction;
				}
			}

			var returnResult = await actionHandler.RunMethodAction(solution, method, requiredActionVariables);

			if (method.EnableCache)
			{
				lock (actionQueueService.CachedReturnActions)
				{
					actionQueueService.CachedReturnActions.Add(new CachedReturnAction
					{
						MethodActionId = method.ActionId,
						HashId = hashString,
						ReturnAction = returnResult,
						ExpiresOn = DateTime.UtcNow.Add(method.CacheTime)
					});
				}
			}


			return returnResult;

		}

		/// <summary>
		/// Run a given event with the given input parameter for the given solution
		/// Each time a method is running , a new action handler is created to store the method "items" (pools and current variables)
		/// </summary>
		/// <param name="solution">Silver Solution to run the methodAction for</param>
		/// <param name="sbe">the sbe to run on</param>
		/// <param name="eventActionType">EventType to run</param>
		public async Task RunEventAction(SilverSolution solution, SilverBusinessEntity sbe,
			EventActionType eventActionType)
		{
			var sbeEventActions = GetEventActions(solution, sbe, eventActionType);

			// Matching events run one after another, each on its own copy and handler. An
			// exception stops the remaining ones.
			foreach (var eventAction in sbeEventActions)
			{

				var eventSerialized = JsonConvert.SerializeObject(eventAction, jsonSettings);
				var startingEventAction = JsonConvert.DeserializeObject<EventAction>(eventSerialized, jsonSettings);

				var actionHandler = GetNewActionHandler(Guid.NewGuid());
				await actionHandler.RunEventAction(solution, startingEventAction, sbe);
			}
		}

		/// <summary>
		/// Run a given background worker action
		/// </summary>
		/// <param name="solution">Silver Solution</param>
		/// <param name="bgWorkerAction">Background Worker Action to run</param>
		public async Task RunBackgroundWorkerAction(SilverSolution solution, BackgroundAction bgWorkerAction)
		{
			var actionHandler = GetNewActionHandler(Guid.NewGuid());
			await actionHandler.RunBackgroundAction(solution, bgWorkerAction);
		}

		/// <summary>
		/// Since action can be trigger from api , we need to get the logged in user from userservice
		/// </summary>
		/// <param name="userService">Userservice</param>
		public void SetUserService(IUserService userService)
		{
			// Later calls, including user-based cache keys, use the replaced service.
			this.userService = userService;
		}

		/// <summary>
		/// Return a silver combo box data source with all the group names in the given action list (of type IAction)
		/// </summary>
		/// <param name="actions">List of actions to extract the groups name from (for the actions in the list)</param>
		public List<SilverComboBoxModel> GetActionsGroupNames(List<IAction> actions)
		{
			var list = new List<SilverComboBoxModel>();

			// User and event actions are grouped by TargetController, other starting actions by
			// GroupName. Duplicates are removed by exact, case-sensitive text.
			foreach (var action in actions)
			{
				if (action is UserAction userAction)
				{
					if (!string.IsNullOrEmpty(userAction.TargetController) && !list.Any(x => x.Text == userAction.TargetController))
					{
						list.Add(new SilverComboBoxModel { Value = userAction.TargetController, Text = userAction.TargetController, StringValue = userAction.TargetController });
					}
				}
				else if (action is EventAction eventAction)
				{
					if (!string.IsNullOrEmpty(eventAction.TargetController) && !list.Any(x => x.Text == eventAction.TargetController))
					{
						list.Add(new SilverComboBoxModel { Value = eventAction.TargetController, Text = eventAction.TargetController, StringValue = eventAction.TargetController });
					}
				}
				else if (action is IStartingAction sa)
				{
					if (!string.IsNullOrEmpty(sa.GroupName))
					{
						//first time
						if (list.Count == 0)
						{
							list.Add(new SilverComboBoxModel { Value = sa.GroupName, Text = sa.GroupName, StringValue = sa.GroupName });
						}
						else if (!list.Any(x => x.Text == sa.GroupName))
						{
							list.Add(new SilverComboBoxModel { Value = sa.GroupName, Text = sa.GroupName, StringValue = sa.GroupName });
						}
					}
				}
			}
			// An empty entry is always added last, even when no action contributed a group.
			list.Add(new SilverComboBoxModel { Value = "", Text = "", StringValue = "" });

			return list;
		}

		/// <summary>
		/// Return all the method actions group names in the solution
		/// </summary>
		/// <param name="solution">Silver Solution to return the method group name from</param>
		public IEnumerable<string> GetMethodActionsGroupList(SilverSolution solution)
		{
			var allMethodsInSolution = GetMethodActions(solution);
			// Distinct keeps a null group name as an entry.
			var uniqueGroupNames = allMethodsInSolution.Select(x => x.GroupName).Distinct();
			return uniqueGroupNames;
		}
	}
}
