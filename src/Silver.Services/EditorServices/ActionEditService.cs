/*
 * Builds Monaco editor completion suggestions and answers where-used questions for the actions of
 * a solution. Every suggestion inserts a token wrapped in $$ with a source prefix such as Index:,
 * Env:, Secret:, System: or Security:. Business-entity variables are expanded into entries for the
 * primary key, two attributes and every property, with extra suffixes chosen by each base
 * property's lookup and data type. The where-used methods match a method action by comparing
 * MethodId fields with its ActionId, across actions, subcontrollers, menus, entity properties and
 * dashboards. The recursive walks carry visited sets so that cyclic references end. The only state
 * kept between calls is the injected services and a Bootstrap list that is filled on first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Options;
using Silver.Application;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Constants;
using Silver.Models.Actions;
using Silver.Models.Dashboard.Grid;
using Silver.Models.EditModel.BusinessEntity;
using Silver.Models.EditModel.Controller;
using Silver.Models.EditModel.Solution;
using Silver.Models.SilverMenus;

namespace Silver.Services.EditorServices;

public class ActionEditService : IActionEditService
{
    /// <summary>
    /// App-settings variables read here are offered under the AppEnv: prefix by
    /// GetEnvironmentSuggestions.
    /// </summary>
    private readonly IOptions<SolutionVariables> applicationVariables;
    private readonly IBusinessEntityEditService businessEntityEditService;
    private readonly ISolutionService solutionService;
    private readonly IUserService userService;
    private readonly IControllerService controllerService;

    public ActionEditService(
        IBusinessEntityEditService businessEntityEditService,
        ISolutionService solutionService,
        IUserService userService,
        IControllerService controllerService,
        IOptions<SolutionVariables> applicationVariables
    )
    {
        this.applicationVariables = applicationVariables;
        this.businessEntityEditService = businessEntityEditService;
        this.solutionService = solutionService;
        this.userService = userService;
        this.controllerService = controllerService;
    }

    /// <summary>
    /// Every return variable of the method is offered under the Local: prefix. A business-entity
    /// variable expands through the entity lookup into many entries, and any other variable gives
    /// one entry, or two when it is a collection.
    /// </summary>
    public List<MonacoSuggestionModel> GetMethodReturnSuggestions(
        SilverSolution solution,
        MethodAction methodAction
    )
    {
        // The prefix ends in a colon with no space, and the variable name is appended directly:
        // "Local:" plus "total" gives "Local:total", which is inserted as "$$Local:total$$".
        var prefix = "Local:";
        List<MonacoSuggestionModel> list = [];

        foreach (var item in methodAction.ReturnVariablesMeta)
        {
            if (item.Type == ActionVariableTypes.BusinessEntity)
            {
                AddBusinessEntitySuggestions(solution, list, item, prefix);
            }
            else
            {
                AddVariableToList(list, item, prefix + item.Name);
            }
        }
        return list;
    }
    

    /// <summary>
    /// Groups are appended in a fixed order: Index, Cascaded, Parameter, then Local.
    /// excludeVariables filters only the local group, so a name that is excluded still appears if
    /// it is also an index, cascaded or parameter variable.
    /// </summary>
    public List<MonacoSuggestionModel> GetSuggestions(
        SilverSolution solution,
        IAction action,
        List<string>? excludeVariables = null
    )
    {
        // A null list is replaced by an empty one so that Contains below can run. Passing null and
        // passing an empty list give the same result.
        excludeVariables ??= [];

        List<MonacoSuggestionModel> list = [];
        
        var localVariablemetas = action.GetLocalVariables();
        

        foreach (var item in action.IncomingIndexVariablesMeta)
        {
            string prefix = "Index:";
            if (item.Type == ActionVariableTypes.BusinessEntity)
            {
                AddBusinessEntitySuggestions(solution, list, item, prefix);
            }
            else
            {
                AddVariableToList(list, item, prefix + item.Name);
            }
        }

        foreach (var item in action.IncomingCascadedVariablesMeta)
        {
            string prefix = "Cascaded:";
            if (item.Type == ActionVariableTypes.BusinessEntity)
            {
                AddBusinessEntitySuggestions(solution, list, item, prefix);
            }
            else
            {
                AddVariableToList(list, item, prefix + item.Name);
            }
        }

        foreach (var item in action.IncomingVariableMeta)
        {
            string prefix = "Parameter:";
            if (item.Type == ActionVariableTypes.BusinessEntity)
            {
                AddBusinessEntitySuggestions(solution, list, item, prefix);
            }
            else
            {
                AddVariableToList(list, item, prefix + item.Name);
            }
        }
        
        // Exclusion matches the whole name with case-sensitive string equality. Excluding "result"
        // drops the local "result" but keeps a local named "Result".
        foreach (var item in localVariablemetas.Where(x => !excludeVariables.Contains(x.Name)))
        {
            string prefix = "Local:";
            if (item.Type == ActionVariableTypes.BusinessEntity)
            {
                AddBusinessEntitySuggestions(solution, list, item, prefix);
            }
            else
            {
                AddVariableToList(list, item, prefix + item.Name);
            }
        }

        return list;
    }

    /// <summary>
    /// Variables from the current solution's configuration come first with the Env: prefix,
    /// followed by app-settings variables with AppEnv:. Each block is skipped when its source is
    /// null, so with no current solution only the AppEnv: entries are returned.
    /// </summary>
    public List<MonacoSuggestionModel> GetEnvironmentSuggestions()
    {
        List<MonacoSuggestionModel> list = [];
        var solution = solutionService.GetCurrentSolution();

        if (solution?.Configuration?.EnvironmentVariables != null)
        {
            foreach (var item in solution.Configuration.EnvironmentVariables.Variables)
            {
                // The Desc line repeats the variable's name, since Name is the only field of the
                // item used here.
                string desc =
                    "Type:Environment Variable \nDesc: " + item.Name + "\nSource: Solution Configuration";
                list.Add(
                    new MonacoSuggestionModel()
                    {
                        Name = "Env:" + item.Name,
                        Kind = "monaco.languages.CompletionItemKind.Variable",
                        InsertText = "$$Env:" + item.Name + "$$",
                        Documentation = desc
                    }
                );
            }
        }

        // The null-conditional chain makes this block a no-op when the options object, its Value
        // or its Variables list is missing.
        if (applicationVariables?.Value?.Variables != null)
        {
            foreach (var item in applicationVariables?.Value?.Variables)
            {
                string desc =
                    "Type:Application Settings Variables \nDesc: "
                    + item.Name
                    + "\nSource: AppSettings";
                list.Add(
                    new MonacoSuggestionModel()
                    {
                        Name = "AppEnv:" + item.Name,
                        Kind = "monaco.languages.CompletionItemKind.Variable",
                        InsertText = "$$AppEnv:" + item.Name + "$$",
                        Documentation = desc
                    }
                );
            }
        }

        return list;
    }

    /// <summary>
    /// Only the names of the secrets are read. The value of a secret is never placed in a
    /// suggestion, and the token $$Secret:Name$$ carries just the name.
    /// </summary>
    public List<MonacoSuggestionModel> GetEnvironmentSecrets()
    {
        List<MonacoSuggestionModel> list = [];
        var solution = solutionService.GetCurrentSolution();

        if (solution?.Configuration?.EnvironmentSecrets != null)
        {
            foreach (var item in solution.Configuration.EnvironmentSecrets.Variables)
            {
                string desc =
                    "Type:Environment Secret Variable \nDesc: "
                    + item.Name
                    + "\nSource: Solution Configuration";
                list.Add(
                    new MonacoSuggestionModel()
                    {
                        Name = "Secret:" + item.Name,
                        Kind = "monaco.languages.CompletionItemKind.Variable",
                        InsertText = "$$Secret:" + item.Name + "$$",
                        Documentation = desc
                    }
                );
            }
        }

        return list;
    }

    /// <summary>
    /// Returns a superset of the other lists, in this order: system commands, environment
    /// variables, secrets, the logged-in user's security properties, and then role names.
    /// </summary>
    public List<MonacoSuggestionModel> GetSecuritySuggestions()
    {
        // GetSystemSuggestions builds a new list on each call, so appending to it here does not
        // affect any other caller.
        var list = GetSystemSuggestions();
        list.AddRange(GetEnvironmentSuggestions());
        list.AddRange(GetEnvironmentSecrets());

        var properties = userService._loggedInUser.GetSecurityProperties();
        foreach (BusinessEntityProperty item in properties)
        {
            // A property with a null Value is skipped completely, including its LookupValue entry.
            if (item.Value == null)
                continue;

            string desc =
                "Source: Security\nType:Security Property \nDesc: "
                + (item.Value?.ToString())
                + "\nSource: UserSession";

            list.Add(
                new MonacoSuggestionModel()
                {
                    Name = "Security:" + item.Name,
                    Kind = "monaco.languages.CompletionItemKind.Variable",
                    InsertText = "$$Security:" + item.Name + "$$",
                    Documentation = desc
                }
            );
            // A property that has a lookup value gets a second entry with the same Name but a
            // different insert. A property "Dept" gives both $$Security:Dept$$ and
            // $$Security:Dept.LookupValue$$.
            if (item.LookUpValue != null)
            {
                list.Add(
                    new MonacoSuggestionModel()
                    {
                        Name = "Security:" + item.Name,
                        Kind = "monaco.languages.CompletionItemKind.Variable",
                        InsertText = "$$Security:" + item.Name + ".LookupValue$$",
                        Documentation = desc
                    }
                );
            }
        }

        // The roles come from the configuration of the controller whose name the logged-in user
        // reports, not from the current solution.
        var usercontroller = controllerService.GetController(
            userService._loggedInUser.GetUserControllerName()
        );
        // When Roles is null, neither the per-role entries nor the SilverRoles entry below are
        // added.
        if (usercontroller.Configuration.Roles != null)
        {
            foreach (var role in usercontroller.Configuration.Roles.Roles)
            {
                // The displayed Name is the bare controller name, while the inserted token carries
                // the Roles: prefix.
                list.Add(
                    new MonacoSuggestionModel()
                    {
                        Name = role.ControllerName,
                        Kind = "monaco.languages.CompletionItemKind.Variable",
                        InsertText = "$$Roles:" + role.ControllerName + "$$",
                        Documentation =
                            "Roles: "
                            + role.ControllerName
                            + "\n                    Type:Roles List \n                    Desc: Roles of the user in form of string\n                    Source: UserSession"
                    }
                );
            }

            // This entry is added once, after the loop, and only when a Roles configuration
            // exists, even if that configuration lists no roles.
            list.Add(
                new MonacoSuggestionModel()
                {
                    Name = "SilverRoles",
                    Kind = "monaco.languages.CompletionItemKind.Variable",
                    InsertText = "$$Roles:SilverRoles$$",
                    Documentation =
                        "SilverRoles: SilverRoles\n                    Type:Roles List \n                    Desc: Roles of the user in form of string\n                    Source: UserSession"
                }
            );
        }

        return list;
    }

    /// <summary>
    /// Stays null until the first call to GetFullBootstrapSuggestions and is then kept for the
    /// lifetime of this service instance.
    /// </summary>
    private List<MonacoSuggestionModel> AllBootstrapSuggestions;

    /// <summary>
    /// Built lazily from BootstrapConsts. Every later call returns the same list instance, so any
    /// item a caller adds or removes also shows up in later results.
    /// </summary>
    public List<MonacoSuggestionModel> GetFullBootstrapSuggestions()
    {
        if (AllBootstrapSuggestions == null)
        {
            AllBootstrapSuggestions = [];
            foreach (var item in BootstrapConsts.BootstrapClasses)
            { 
                AllBootstrapSuggestions.Add(GetClassModels(item));
            }
        }
        return AllBootstrapSuggestions;
    }

    /// <summary>
    /// Returns a new list of fixed System: entries on each call. When a third argument is given,
    /// the displayed name shows the generic form and the insert carries a sample. RandomInt gives
    /// the Name System:RandomInt[min,max] with the insert $$System:RandomInt[0,10]$$.
    /// </summary>
    public List<MonacoSuggestionModel> GetSystemSuggestions()
    {

        List<MonacoSuggestionModel> suggestions = [];


        suggestions.Add(GetSystemModel("DateTimeNow", "Current Date and Time"));
        suggestions.Add(GetSystemModel("DateTimeNow[dd-MM-yyyy hh:mm]", "Current Date and Time with format, Default [dd-MM-yyyy hh:mm]", "DateTimeNow[Format]"));
        suggestions.Add(GetSystemModel("DateTimeUtcNow", "Current UTC time"));
        suggestions.Add(GetSystemModel("DateTimeUtcNow[dd-MM-yyyy hh:mm]", "Current UTC time with format, Default [dd-MM-yyyy hh:mm]", "DateTimeUtcNow[Format]"));

        suggestions.Add(GetSystemModel("UnixTimeStamp", "Seconds since Unix epoch"));
        suggestions.Add(GetSystemModel("UnixUtcTimeStamp", "Seconds since Unix epoch Utc"));
        suggestions.Add(GetSystemModel("TickCount", "Milliseconds since system started"));
        // Both strings are the same here, so the displayed name and the inserted token match.
        suggestions.Add(GetSystemModel("FormatNumber[0,c2]", "Formats numbers, Default [0,c2]", "FormatNumber[0,c2]"));

        suggestions.Add(GetSystemModel("Encrypt[value,key]", "Encrypts a value with the supplied key", "Encrypt[value,key]"));
        suggestions.Add(GetSystemModel("Decrypt[value,key]", "Decrypts a value with the supplied key", "Decrypt[value,key]"));
        suggestions.Add(GetSystemModel("Lower[value]", "Converts text to lowercase", "Lower[value]"));

        suggestions.Add(GetSystemModel("NewGuid", "Randomly generated GUID"));
        suggestions.Add(GetSystemModel("NewUlid", "Time-sortable randomly generated ULID"));
        suggestions.Add(GetSystemModel("SecureToken[32]", "Cryptographically secure URL-safe token using 32 random bytes", "SecureToken[length]"));
        suggestions.Add(GetSystemModel("EnvironmentName", "Shows the name of environment. typically its Development or Production"));

        suggestions.Add(GetSystemModel("DayOfWeek", "Current day of week number (0–6)"));
        suggestions.Add(GetSystemModel("DayOfWeekName", "Current Day of week name"));
        suggestions.Add(GetSystemModel("WeekOfYear", "Current week of the year"));
        suggestions.Add(GetSystemModel("DayOfYear", "Day of year (1–366)"));
        suggestions.Add(GetSystemModel("Month", "Current month (1–12)"));
        suggestions.Add(GetSystemModel("Year", "Current year"));
        suggestions.Add(GetSystemModel("Hour", "Current hour"));
        suggestions.Add(GetSystemModel("Minute", "Current minute"));
        suggestions.Add(GetSystemModel("Second", "Current second"));

        suggestions.Add(GetSystemModel("RandomInt[0,10]", "Random integer from min inclusive to max exclusive", "RandomInt[min,max]"));
        suggestions.Add(GetSystemModel("RandomDouble", "Random double (0–1)"));
        suggestions.Add(GetSystemModel("RandomString[10]", "Cryptographically random upper- and lowercase text", "RandomString[length]"));
        suggestions.Add(GetSystemModel("GeneratePasswordSimple[12]", "Generates a lowercase-letter password", "GeneratePasswordSimple[length]"));
        suggestions.Add(GetSystemModel("GeneratePasswordMedium[12]", "Generates a lowercase-letter and number password", "GeneratePasswordMedium[length]"));
        suggestions.Add(GetSystemModel("GeneratePasswordHard[16]", "Generates a lowercase-letter, number, and special-character password", "GeneratePasswordHard[length]"));
        suggestions.Add(GetSystemModel("GeneratePasswordImpossible[20]", "Generates an upper- and lowercase-letter, number, and special-character password", "GeneratePasswordImpossible[length]"));

        return suggestions;
    }

    /// <summary>
    /// When commandName is omitted, the command itself is used as the displayed name. Entries
    /// without a third argument therefore show exactly what they insert.
    /// </summary>
    private MonacoSuggestionModel GetSystemModel(string command, string desc, string commandName = null)
    {
        if (commandName == null)
        {
            commandName = command;
        }
        
        return new MonacoSuggestionModel()
        {
            Name = "System:" + commandName,
            Kind = "monaco.languages.CompletionItemKind.Variable",
            InsertText = "$$System:" + command + "$$",
            Documentation = "Source: System\nType:System Property \nDesc: " + desc + "\nSource: System"
        };
    }
    
    /// <summary>
    /// The class name is inserted as it is, without the $$ wrapping and prefix that every other
    /// suggestion in this class uses.
    /// </summary>
    private MonacoSuggestionModel GetClassModels(string className)
    {
        return new MonacoSuggestionModel()
        {
            Name = className,
            Kind = "monaco.languages.CompletionItemKind.Variable",
            InsertText = className,
            Documentation = "Source: Bootstrap Class\nType:Class NAme \nSource: Bootstrap class"
        };
    }
    
    /// <summary>
    /// Unlike the instance overload, this works from an entity edit model without a variable. The
    /// paths are built from the entity's Name, and the colon is added here, so the default prefix
    /// gives "Local:Customer.PrimaryKey". The three fixed entries record their type as "guid".
    /// </summary>
    public static void AddBusinessEntitySuggestions(
        List<MonacoSuggestionModel> list,
        BusinessEntityEditModel businessEntityEditModel,
        string prefix = "Local"
    )
    {
        // A null model adds nothing, and the list is left unchanged.
        if (businessEntityEditModel != null)
        {
            AddVariableToList(
                list,
                prefix + ":" + businessEntityEditModel.Name + ".PrimaryKey",
                "BusinessEntity",
                "guid",
                "Primary key of businessEntity of type " + businessEntityEditModel.Name,
                "BusinessEntity"
            );
            AddVariableToList(
                list,
                prefix + ":" + businessEntityEditModel.Name + ".Attributes.UiName",
                "BusinessEntity",
                "guid",
                "Ui name of businessEntity of type " + businessEntityEditModel.Name,
                "BusinessEntity"
            );
            AddVariableToList(
                list,
                prefix + ":" + businessEntityEditModel.Name + ".Attributes.Name",
                "BusinessEntity",
                "guid",
                "System name of businessEntity of type " + businessEntityEditModel.Name,
                "BusinessEntity"
            );

            // Accessor Property Suggestion

            foreach (var baseEntity in businessEntityEditModel.BaseEntity)
            foreach (var accessorProperty in baseEntity.Property)
            {
                // For prefix "Local", entity "Customer" and property "Email", this gives
                // "Local:Customer.Properties.Email".
                var fullPrefix = $"{prefix}:{businessEntityEditModel.Name}.Properties.{accessorProperty.BaseEntityPropertyName}";
                AddVariableToList(
                    list,
                    fullPrefix ?? "",
                    "BusinessEntity",
                    accessorProperty.DataType,
                    accessorProperty.Name + " Property of businessEntity of type " + businessEntityEditModel.Name,
                    "BusinessEntity"
                );
                // Every property gets a .UiValue entry, whatever its type.
                AddVariableToList(
                    list,
                    fullPrefix + ".UiValue",
                    "BusinessEntity",
                    accessorProperty.DataType,
                    accessorProperty.Name + " Property of businessEntity of type " + businessEntityEditModel.Name,
                    "BusinessEntity"
                );
                // The extra suffixes depend on the base property found by BaseEntityPropertyName,
                // that is on its LookupName and DataType, and not on the accessor's own DataType.
                var property = businessEntityEditModel.GetBaseProperty(accessorProperty.BaseEntityPropertyName);
                if (property.Input.LookupName != null)
                {
                    //Look up value
                    AddVariableToList(
                        list,
                        fullPrefix + ".LookupValue",
                        "BusinessEntity",
                        accessorProperty.DataType,
                        accessorProperty.Name + " Property of businessEntity of type " + businessEntityEditModel.Name,
                        "BusinessEntity"
                    );
                }

                // The data type is compared as an exact, case-sensitive string, so "OleDbImage"
                // would not get the .Base64 entry.
                if (property.DataType == "oledbimage")
                {
                    AddVariableToList(
                        list,
                        fullPrefix + ".Base64",
                        "BusinessEntity",
                        accessorProperty.DataType,
                        accessorProperty.Name + " Property of businessEntity of type " + businessEntityEditModel.Name,
                        "BusinessEntity"
                    );
                }
                if (property.DataType == "datetime")
                {
                    AddVariableToList(
                        list,
                        fullPrefix + ".RelativeDateTime",
                        "BusinessEntity",
                        accessorProperty.DataType,
                        accessorProperty.Name + " Property of businessEntity of type " + businessEntityEditModel.Name,
                        "BusinessEntity"
                    );
                }
            }
        }
    }

    /// <summary>
    /// The prefix passed in already ends in a colon, and the paths use the variable's Name rather
    /// than the entity's. Each path goes through the meta overload, so a collection variable also
    /// gets a .Count entry for every path.
    /// </summary>
    private void AddBusinessEntitySuggestions(
        SilverSolution solution,
        List<MonacoSuggestionModel> list,
        ActionVariableMeta item,
        string prefix
    )
    {
        // The entity is looked up by the variable's BusinessEntityName. If it is not found,
        // nothing at all is added for this variable, not even a plain entry.
        var businessEntityEditModel = businessEntityEditService.Get(solution, item.BusinessEntityName);
        if (businessEntityEditModel != null)
        {
            AddVariableToList(list, item, prefix + item.Name + ".PrimaryKey");
            AddVariableToList(list, item, prefix + item.Name + ".Attributes.UiName");
            AddVariableToList(list, item, prefix + item.Name + ".Attributes.Name");

            foreach (var baseEntity in businessEntityEditModel.BaseEntity)
            foreach (var accessorProperty in baseEntity.Property)
            {
                // For prefix "Parameter:", variable "order" and property "Total", this gives
                // "Parameter:order.Properties.Total", and the next line adds the matching .UiValue
                // path.
                AddVariableToList(list, item, prefix + item.Name + ".Properties." + accessorProperty.BaseEntityPropertyName);
                AddVariableToList(list, item, $"{prefix}{item.Name}.Properties.{accessorProperty.BaseEntityPropertyName}.UiValue");

                var property = businessEntityEditModel.GetBaseProperty(
                    accessorProperty.BaseEntityPropertyName
                );
                if (property.Input.LookupName != null)
                {
                    //Look up value
                    AddVariableToList(
                        list,
                        item,
                        $"{prefix}{item.Name}.Properties.{accessorProperty.BaseEntityPropertyName}.LookupValue"
                    );
                }

                if (property.DataType == "oledbimage")
                {
                    AddVariableToList(
                        list,
                        item,
                        $"{prefix}{item.Name}.Properties.{accessorProperty.BaseEntityPropertyName}.Base64"
                    );
                }
                if (property.DataType == "datetime")
                {
                    AddVariableToList(
                        list,
                        item,
                        $"{prefix}{item.Name}.Properties.{accessorProperty.BaseEntityPropertyName}.RelativeDateTime"
                    );
                }
            }
        }
    }

    /// <summary>
    /// Adds a Field entry whose insert wraps the name in $$. When the meta reports a collection, it
    /// also adds a second entry with the same Name that inserts name.Count.
    /// </summary>
    private static void AddVariableToList(
        List<MonacoSuggestionModel> list,
        ActionVariableMeta item,
        string name
    )
    {
        // The documentation has two Source lines: the first shows SourceAction and the later one
        // shows Source, followed by the business-entity value.
        string desc =
            $"Source: {item.SourceAction}\nType:{item.Type.ToString()} \nDesc:{item.Description} \nSource:{item.Source} \nBusinessEntityValue:{item.BusinessEntityValue}";
        list.Add(
            new MonacoSuggestionModel()
            {
                Name = name,
                Kind = "monaco.languages.CompletionItemKind.Field",
                InsertText = "$$" + name + "$$",
                Documentation = desc
            }
        );

        if (item.IsVariableCollection())
        {
            list.Add(
                new MonacoSuggestionModel()
                {
                    Name = name,
                    Kind = "monaco.languages.CompletionItemKind.Field",
                    InsertText = "$$" + name + ".Count$$",
                    Documentation = desc
                }
            );
        }
    }

    /// <summary>
    /// Uses the same documentation layout as the meta overload, minus the BusinessEntityValue line.
    /// None of the calls in this class pass isCollection, so this overload adds a single entry each
    /// time.
    /// </summary>
    private static void AddVariableToList(
        List<MonacoSuggestionModel> list,
        string name,
        string sourceAction,
        string type,
        string description,
        string source,
        bool isCollection = false
    )
    {
        string desc = $"Source: {sourceAction}\nType:{type} \nDesc:{description} \nSource:{source}";
        list.Add(
            new MonacoSuggestionModel()
            {
                Name = name,
                Kind = "monaco.languages.CompletionItemKind.Field",
                InsertText = "$$" + name + "$$",
                Documentation = desc
            }
        );

        if (isCollection)
        {
            list.Add(
                new MonacoSuggestionModel()
                {
                    Name = name,
                    Kind = "monaco.languages.CompletionItemKind.Field",
                    InsertText = "$$" + name + ".Count$$",
                    Documentation = desc
                }
            );
        }
    }

    /// <summary>
    /// The three filters share GetIncomingVariableMetas, so their results are ordered cascaded,
    /// then index, then parameter variables, which differs from the group order of GetSuggestions.
    /// </summary>
    public List<ActionVariableMeta> GetIncomingVariableMetasByType(
        IAction action,
        ActionVariableTypes type
    )
    {
        return GetIncomingVariableMetas(action)
            .Where(meta => meta.Type == type)
            .ToList();
    }

    public List<ActionVariableMeta> GetIncomingVariableMetasByName(IAction action, string name)
    {
        return GetIncomingVariableMetas(action)
            .Where(meta => meta.Name == name)
            .ToList();
    }

    public List<ActionVariableMeta> GetIncomingVariableMetasBySource(
        IAction action,
        string source
    )
    {
        return GetIncomingVariableMetas(action)
            .Where(meta => meta.Source == source)
            .ToList();
    }

    /// <summary>
    /// The null check makes the three public filters throw ArgumentNullException for a null action,
    /// whereas the other lookups in this class return an empty result instead.
    /// </summary>
    private static IEnumerable<ActionVariableMeta> GetIncomingVariableMetas(
        IAction action
    )
    {
        ArgumentNullException.ThrowIfNull(action);

        return action.IncomingCascadedVariablesMeta
            .Concat(action.IncomingIndexVariablesMeta)
            .Concat(action.IncomingVariableMeta);
    }

    /// <summary>
    /// Collects the return actions reachable by following Action links and the SecondAction of
    /// double-exit actions. The visited set compares by reference, so a cycle ends and a shared
    /// instance is listed once.
    /// </summary>
    public List<ReturnAction> FindReturnActions(IAction action)
    {
        var result = new List<ReturnAction>();
        FindReturnActions(action, result, new HashSet<IAction>(ReferenceEqualityComparer.Instance));
        return result;
    }

    private static void FindReturnActions(
        IAction action,
        List<ReturnAction> result,
        HashSet<IAction> visited
    )
    {
        // HashSet.Add returns false for an instance already seen, which stops the walk on
        // revisits.
        if (action == null || !visited.Add(action)) return;

        if (action is ReturnAction returnAction)
        {
            result.Add(returnAction);
            // The walk stops at a return action and does not follow its own Action link.
            return;
        }

        // The first exit is explored fully before the second, so return actions on the Action path
        // come earlier in the result.
        FindReturnActions(action.Action, result, visited);
        if (action is IDoubleExitAction doubleExitAction) FindReturnActions(doubleExitAction.SecondAction, result, visited);
    }

    /// <summary>
    /// Returns each non-null candidate in which any method caller has a MethodId equal to this
    /// action's ActionId. Candidates keep their order from actionList, and each appears at most
    /// once.
    /// </summary>
    public List<IAction> MethodActionUsedInActions(IAction action, List<IAction> actionList)
    {
        if (action == null || actionList == null) return [];

        return actionList.Where(candidate => candidate != null && GetMethodCallers(candidate).Any(caller => caller.MethodId == action.ActionId)).ToList();
    }

    /// <summary>
    /// Yields the action itself when it is a caller, then its child callers, then a user action's
    /// visibility and enable methods. Because it is lazy, Any stops at the first match.
    /// </summary>
    private static IEnumerable<MethodCallerAction> GetMethodCallers(IAction action)
    {
        if (action is MethodCallerAction methodCaller) yield return methodCaller;
        foreach (var childCaller in action.GetChildrenOfType<MethodCallerAction>()) yield return childCaller;

        if (action is UserAction userAction)
        {
            if (userAction.VisibilityMethod != null) yield return userAction.VisibilityMethod;
            if (userAction.EnableMethod != null) yield return userAction.EnableMethod;
        }
    }

    /// <summary>
    /// Maps the controller Name to the ids of its subcontrollers whose visibility method matches.
    /// Controllers with no match are left out, and if two controllers share a name the later one
    /// replaces the earlier.
    /// </summary>
    public Dictionary<string, List<string>> MethodActionUsedInSubcontrollers(
        IAction action,
        List<BusinessControllerEditModel> controllerList
    )
    {
        Dictionary<string, List<string>> result = [];
        if (action == null || controllerList == null) return result;

        foreach (var controller in controllerList)
        {
            var subControllerIds = controller.SubControllers.Where(subcontroller => subcontroller.VisibilityMethodAction?.MethodId == action.ActionId).Select(subcontroller => subcontroller.Id).ToList();
            if (subControllerIds.Count > 0) result[controller.Name] = subControllerIds;
        }
        return result;
    }

    /// <summary>
    /// A menu's name is included when either the menu's own visibility method or any item's enable
    /// or visibility method matches. Each menu is listed at most once.
    /// </summary>
    public List<string> MethodActionUsedInDynamicMenu(
        IAction action,
        SilverDynamicMenus dynamicMenus
    )
    {
        if (action == null || dynamicMenus?.Menus == null) return [];

        return dynamicMenus.Menus.Where(menu => menu.VisibilityMethodAction?.MethodId == action.ActionId || menu.Items.Any(item => item.EnableMethodAction?.MethodId == action.ActionId || item.VisibilityMethodAction?.MethodId == action.ActionId)).Select(menu => menu.Name).ToList();
    }

    /// <summary>
    /// Produces usage paths per entity, such as "Properties/Email/Input" or "Security/Update".
    /// Entities with no usage are left out of the dictionary.
    /// </summary>
    public Dictionary<string, List<string>> MethodActionUsedInBusinessProperty(
        IAction action,
        List<BusinessEntityEditModel> businessEntityList
    )
    {
        Dictionary<string, List<string>> result = [];
        if (action == null || businessEntityList == null) return result;

        foreach (var businessEntity in businessEntityList)
        {
            List<string> usages = [];
            var properties = businessEntity.BaseEntity.SelectMany(baseEntity => baseEntity.Property);

            foreach (var property in properties)
            {
                var baseLocation = "Properties/" + property.BaseEntityPropertyName;
                if (property.HideFromUiMethod?.MethodId == action.ActionId) usages.Add(baseLocation + "/Attribute");
                if (property.Label.AlwaysShowHeaderMethod?.MethodId == action.ActionId) usages.Add(baseLocation + "/Label");
                if (property.Input.ReadOnlyMethod?.MethodId == action.ActionId) usages.Add(baseLocation + "/Input");
                if (property.List.ListColumnFieldMethod?.MethodId == action.ActionId) usages.Add(baseLocation + "/List");
                if (property.Search.SearchFieldMethod?.MethodId == action.ActionId) usages.Add(baseLocation + "/Search");
                if (property.Validators.RequiredFieldMethod?.MethodId == action.ActionId) usages.Add(baseLocation + "/Validator");
                // The identifier and default-value methods share one "/Source" path, which is
                // added once even when both match.
                if (property.Source.IdentifierMethod?.MethodId == action.ActionId || property.Source.DefaultValueMethod?.MethodId == action.ActionId) usages.Add(baseLocation + "/Source");
            }

            if (businessEntity.Security.CreateMethod?.MethodId == action.ActionId) usages.Add("Security/Create");
            if (businessEntity.Security.RetrieveMethod?.MethodId == action.ActionId) usages.Add("Security/Retrieve");
            if (businessEntity.Security.UpdateMethod?.MethodId == action.ActionId) usages.Add("Security/Update");
            if (businessEntity.Security.DeleteMethod?.MethodId == action.ActionId) usages.Add("Security/Delete");

            if (usages.Count > 0) result[businessEntity.Name] = usages;
        }

        return result;
    }

    /// <summary>
    /// Finds the action whose ActionId equals the variable's SourceActionId, takes its
    /// business-entity return parameter and lists that entity's base property names. An empty list
    /// comes back when any step finds nothing.
    /// </summary>
    public List<string> GetSourceActionBusinessEntityProperties(
        SilverSolution solution,
        ActionVariableMeta targetMethodVariable
    )
    {
        if (solution == null || targetMethodVariable == null) return [];

        var sourceAction = solutionService.GetSolutionConfigurations(solution).Actions.FirstOrDefault(action => action.ActionId == targetMethodVariable.SourceActionId);
        // Only the first business-entity return parameter is used, taken in the order of the
        // return actions and then of their parameters.
        var returnVariable = sourceAction?.GetChildrenOfType<ReturnAction>().SelectMany(returnAction => returnAction.ReturnParameters).FirstOrDefault(variable => variable.Type == ActionVariableTypes.BusinessEntity);
        if (string.IsNullOrWhiteSpace(returnVariable?.BusinessEntityName)) return [];

        var businessEntity = businessEntityEditService.Get(solution, returnVariable.BusinessEntityName);
        return businessEntity?.BaseEntity.SelectMany(baseEntity => baseEntity.Property).Select(property => property.BaseEntityPropertyName).ToList() ?? [];
    }

    public List<GridLayoutModel> MethodActionUsedInDashboards(
        SilverSolution solution,
        IAction action
    )
    {
        if (solution == null || action == null) return [];

        // Returns the dashboard layouts whose visible method matches, kept in configuration order.
        return [.. solutionService.GetSolutionConfigurations(solution).UserDashboardLayouts.Where(layout => layout.VisibleMethodAction?.MethodId == action.ActionId)];
    }

    /// <summary>
    /// Returns the first top-level action that either has this id itself or has a descendant with
    /// it. The result is null for blank input or when nothing matches.
    /// </summary>
    public IAction GetParentMainAction(SilverSolution solution, string actionId)
    {
        if (solution == null || string.IsNullOrWhiteSpace(actionId)) return null;

        return solutionService.GetSolutionConfigurations(solution).Actions.FirstOrDefault(action => action.ActionId == actionId || action.GetAllChildActions().Any(child => child.ActionId == actionId));
    }

    /// <summary>
    /// Gathers the transitive set of method actions that this action calls, with each MethodId
    /// visited at most once under ordinal comparison.
    /// </summary>
    public List<IAction> GetUsedInMethodActions(IAction action, List<IAction> actionList)
    {
        var result = new List<IAction>();
        if (action == null || actionList == null) return result;

        CollectUsedMethodActions(action, actionList, result, new HashSet<string>(StringComparer.Ordinal));
        return result;
    }

    private static void CollectUsedMethodActions(
        IAction action,
        List<IAction> actionList,
        List<IAction> result,
        HashSet<string> visitedMethodIds
    )
    {
        // The calls found are the action's child method callers, plus a user action's visibility
        // and enable methods.
        var methodCallers = action.GetChildrenOfType<MethodCallerAction>().ToList();
        if (action is UserAction userAction)
        {
            if (userAction.VisibilityMethod != null) methodCallers.Add(userAction.VisibilityMethod);
            if (userAction.EnableMethod != null) methodCallers.Add(userAction.EnableMethod);
        }

        foreach (var caller in methodCallers)
        {
            // Callers with a blank id are skipped. An id is marked as visited before the lookup,
            // so an id missing from actionList is not searched again.
            if (string.IsNullOrWhiteSpace(caller.MethodId) || !visitedMethodIds.Add(caller.MethodId)) continue;

            var usedMethod = actionList.FirstOrDefault(candidate => candidate.ActionId == caller.MethodId);
            if (usedMethod == null) continue;

            result.Add(usedMethod);
            // Recursion follows each addition, so the order is depth-first. If A calls B and C,
            // and B calls D, the result is B, D, C.
            CollectUsedMethodActions(usedMethod, actionList, result, visitedMethodIds);
        }
    }
}
