/*
 * Loads the business entities of a solution from its configuration XML and caches them per
 * solution ID as a name-sorted list. Each BusinessEntities/BusinessEntity node is deserialized on
 * its own task. The result is linked in both directions to the base entities supplied by the base
 * entity service. Promote, delete and duplicate operations edit the configuration document through
 * configurationMaintenance, raise an event and drop the cache entry, so the next GetList rebuilds
 * the list. The class also builds pairs of GUI-prevalidated boolean methods for a property.
 */
using Silver.Application;
using Silver.Configuration;
using Silver.Core;
using Silver.Models.EditModel.BusinessEntity;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;
using Silver.Models.EditModel;
using Silver.Models.EditModel.Controller;
using Property = Silver.Models.EditModel.BusinessEntity.Property;

namespace Silver.Services.EditorServices;
public class BusinessEntityEditService : IBusinessEntityEditService
{
    private readonly IConfigurationMaintenance configurationMaintenance;
    private readonly IBaseEntityEditService baseEntityEditService;
    private readonly ISilverControllerEditService silverControllerEditService;

    public BusinessEntityEditService(IConfigurationMaintenance configurationMaintenance, IBaseEntityEditService baseEntityEditService, ISilverControllerEditService silverControllerEditService)
    {
        this.configurationMaintenance = configurationMaintenance;
        this.baseEntityEditService = baseEntityEditService;
        this.silverControllerEditService = silverControllerEditService;
    }

    public event System.Action<SilverSolution> OnBaseEntityAffected;
    public event System.Action<SilverSolution> OnBusinessControllerAffected;
    public event Action<int, int> OnLoadProgress;
    public event Action OnLoadComplete;
    public event Action<SilverSolution, List<BusinessEntityEditModel>> OnBusinessEntityListAffected;

    public Errors Errors { get; }


    /// <summary>
    /// Keyed by solution Configuration.ID. It holds the exact list instance GetList returns, so
    /// every caller shares it. Entries are removed only by CleanCache, and access is not locked.
    /// </summary>
    private Dictionary<string, List<BusinessEntityEditModel>> businessEntitiesCache = new Dictionary<string, List<BusinessEntityEditModel>>();
    
    /// <summary>
    /// Resolves the solution by ID from SilverApplication.Instance.Solutions. When no solution
    /// matches, null is passed to the overload.
    /// </summary>
    public List<BusinessEntityEditModel> GetList(string solutionId)
    {
        var solution = SilverApplication.Instance.Solutions.FirstOrDefault(x => x.Configuration.ID == solutionId);
        return GetList(solution);
    }
    /// <summary>
    /// Matches the name exactly and case-sensitively against the cached or freshly loaded list.
    /// Returns null when nothing matches.
    /// </summary>
    public BusinessEntityEditModel Get(SilverSolution silverSolution, string businessEntityName)
    {
        List<BusinessEntityEditModel> businessEntities = GetList(silverSolution);
        return businessEntities.FirstOrDefault(x => x.Name == businessEntityName);
    }
    /// <summary>
    /// A cache hit returns immediately without raising any event. Otherwise the nodes are
    /// deserialized in parallel, linked to base entities, sorted, cached, and OnLoadComplete fires.
    /// </summary>
    public List<BusinessEntityEditModel> GetList(SilverSolution silverSolution)
    {
        if(businessEntitiesCache.ContainsKey(silverSolution.Configuration.ID))
        {
            return businessEntitiesCache[silverSolution.Configuration.ID];
        }
        // The node list is materialized so its Count can be reported as the progress total from
        // every task.
        List<XmlNode> nodeList = GetBusinessEntityNodes(silverSolution).Cast<XmlNode>().ToList();
        var list = new ConcurrentBag<BusinessEntityEditModel>();
        var controllers = silverControllerEditService.GetControllersList(silverSolution);
        int loadCount = 0;
        // Get BaseEntities list
        var baseEntities = baseEntityEditService.GetBaseEntityList(silverSolution);
        var tasks = new List<Task>();
        foreach (XmlNode node in nodeList)
        {
            // Each node gets its own task and its own XmlSerializer, so no serializer instance is
            // shared between threads.
            tasks.Add(Task.Run(() =>
            {
                BusinessEntityEditModel businessEntity;
                try
                {
                    XmlSerializer serializer = new XmlSerializer(typeof(BusinessEntityEditModel));
                    using (TextReader reader = new StringReader(node.OuterXml))
                    {
                        businessEntity = (BusinessEntityEditModel)serializer.Deserialize(reader);
                        //Deserialized BusinessEntityEditModel does not have any baseEntities defined
                        businessEntity.BaseEntities = baseEntities.Where(x => businessEntity.BaseEntity.Any(baseEntity => baseEntity.Name == x.Name)).ToList();
                        // A fresh ChangeTracker is attached per entity, so edits to different
                        // entities are tracked separately.
                        businessEntity.AttachTracker(new ChangeTracker(), true);
                        list.Add(businessEntity);
                    }
                    // Interlocked gives each finishing task a distinct count from 1 to N, so
                    // progress reports (total, loaded) never repeat a value.
                    var loaded = Interlocked.Increment(ref loadCount);
                    OnLoadProgress?.Invoke(nodeList.Count, loaded);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    // Rethrowing makes Task.WaitAll throw an AggregateException. In that case
                    // nothing is cached and OnLoadComplete is not raised.
                    throw;
                }
            }));
        }
        Task.WaitAll(tasks.ToArray());
        // ConcurrentBag yields items in no fixed order, so sorting by Name is what gives callers a
        // stable order.
        var businessentities = list.OrderBy(x => x.Name).ToList();
        // This is the back-link from each base entity to the business entities that reference it.
        // Each iteration assigns only its own baseEntity's property.
        Parallel.ForEach(baseEntities, baseEntity =>
        {
            baseEntity.BusinessEntities = businessentities.Where(x => x.BaseEntity.Any(a => a.Name == baseEntity.Name)).ToList();
        });
        // Adds the entry, or overwrites it if one appeared since the check at the start.
        if (businessEntitiesCache.ContainsKey(silverSolution.Configuration.ID))
        {
            businessEntitiesCache[silverSolution.Configuration.ID] = businessentities;
        }
        else
        {
            businessEntitiesCache.Add(silverSolution.Configuration.ID, businessentities);
        }
        OnLoadComplete?.Invoke();
        return businessentities;
    }
    /// <summary>
    /// The XPath is relative to the document element, so only direct
    /// BusinessEntities/BusinessEntity children of the root are found.
    /// </summary>
    public XmlNodeList GetBusinessEntityNodes(SilverSolution solution)
    {
        return solution.ConfigurationManager.ConfigurationFile.DocumentElement.SelectNodes("BusinessEntities/BusinessEntity");
    }

    /// <summary>
    /// controllerName defaults to the entity's name. After the configuration is changed, the cache
    /// is cleared and the list is reloaded immediately rather than on the next read.
    /// </summary>
    public bool PromoteToController(SilverSolution silverSolution, string nameOfBusinessEntity, string controllerName = null)
    {
        Console.WriteLine("PromoteBusinessEntityToController");
        if(controllerName == null)
        {
            controllerName = nameOfBusinessEntity;
        }
        var result = configurationMaintenance.PromoteBusinessEntityToBusinessController(silverSolution.ConfigurationManager.ConfigurationFile, nameOfBusinessEntity, controllerName);
        OnBusinessControllerAffected?.Invoke(silverSolution);
        CleanCache(silverSolution);
        GetList(silverSolution);
        return result;
    }
    public bool Delete(string solutionId, string businessEntityName)
    {
        var solution = SilverApplication.Instance.Solutions.FirstOrDefault(x => x.Configuration.ID == solutionId);
        return Delete(solution, businessEntityName);
    }
    /// <summary>
    /// Unlike PromoteToController, this does not reload the list; the next GetList call rebuilds
    /// it.
    /// </summary>
    public bool Delete(SilverSolution solution, string businessEntityName)
    {
        var result = configurationMaintenance.DeleteBusinessEntity(solution.ConfigurationManager.ConfigurationFile, businessEntityName);
        OnBaseEntityAffected?.Invoke(solution);
        CleanCache(solution);
        return result;
    }

    /// <summary>
    /// Flattens the properties of every BaseEntity reference into one list. Each Property object is
    /// the original instance, whose GroupName is overwritten with its base entity's name.
    /// </summary>
    public List<Property> GetBaseEntity(BusinessEntityEditModel bse)
    {
        var properties = new List<Property>();
        foreach (var baseEntity in bse.BaseEntity)
        {
            foreach (var property in baseEntity.Property)
            {
                property.GroupName = baseEntity.Name;
                properties.Add(property);
            }
        }
        return properties;
    }

    /// <summary>
    /// Returns the base entity's properties that the business entity's reference does not yet
    /// include, compared by BaseEntityPropertyName. Each is returned as a new Property named and
    /// labelled after that property name. The list is empty when the solution has no base entity
    /// with the reference's name.
    /// </summary>
    public List<Property> GetAvailableProperties(SilverSolution solution, BaseEntity BusinessEntitybaseEntity)
    {
        var result = new List<Property>();
        var baseEntity = baseEntityEditService.GetBaseEntityList(solution).Where(x => x.Name == BusinessEntitybaseEntity.Name).FirstOrDefault();
        if (baseEntity != null)
        {
            foreach (var property in baseEntity.Properties.Property)
            {
                var exists = BusinessEntitybaseEntity.Property.Any(x => x.BaseEntityPropertyName == property.BaseEntityPropertyName);
                if(!exists)
                {
                    var newProperty = new Property
                    {
                        BaseEntityPropertyName = property.BaseEntityPropertyName,
                        Name = property.BaseEntityPropertyName,
                        Label = new Silver.Models.EditModel.BusinessEntity.Label { LabelText = property.BaseEntityPropertyName },
                    };
                    // Primary key properties are still offered, but they are marked hidden from
                    // the UI.
                    if (property.PrimaryKey)
                    {
                        newProperty.HideFromUI = "true";
                    }
                    result.Add(newProperty);
                }
            }
        }
        return result;
    }
    /// <summary>
    /// Probes suffixes starting at 1 until an unused name is found. For example, with "Order_1" and
    /// "Order_2" present, counter ends at 3 and the copy is named "Order_3".
    /// </summary>
    public bool Duplicate(SilverSolution solution, BusinessEntityEditModel bse)
    {
        Console.WriteLine("DuplicateBusinessEntity");
        var businessEntities = GetList(solution);
        int counter = 1;

        while (businessEntities.Any(x => x.Name == $"{bse.Name}_{counter}"))
        {
            counter++;
        }
        var result = configurationMaintenance.CopyBusinessEntity(solution.ConfigurationManager.ConfigurationFile, bse.Name, $"{bse.Name}_{counter}");
        OnBaseEntityAffected?.Invoke(solution);
        CleanCache(solution);
        return result;

    }

    /// <summary>
    /// For property "Active", this yields trueName validated by "AlreadyActive" with value "True"
    /// and falseName validated by "NotActive" with value "False".
    /// </summary>
    public List<Method> GenerateTrueBooleanMethod(string businessEntityName, string trueName, string falseName, string propertyName)
    {
        List<Method> methods = new();
        methods.Add(GenerateBooleanMethod(trueName, businessEntityName, propertyName, "Already", "True"));
        methods.Add(GenerateBooleanMethod(falseName, businessEntityName, propertyName, "Not", "False"));
        return methods;
    }
    /// <summary>
    /// The method's parameter is "Entity.Property". Its single GUI prevalidation hides the button,
    /// and its parameter is named "BusinessEntity:Entity.Property" and carries the given value.
    /// </summary>
    Method GenerateBooleanMethod(string methodName, string businessEntityName, string propertyName, string prefix, string value)
    {
        var method = new Method()
        {
            Name = methodName,
        };
        method.Parameters = new Parameters();
        method.Parameters.Parameter.Add(new Parameter() { PropertyName = businessEntityName + "." + propertyName });
        method.PreValidation.Type = "GUI";
        var validationName = prefix + propertyName;
        method.PreValidation.Validations.Validation.Add(new Validation()
        {
            ButtonState = "Hide",
            ErrorMessage = validationName,
            Name = validationName,
            Parameters = new Parameters()
            {
                Parameter = new System.Collections.ObjectModel.ObservableCollection<Parameter>()
                    {
                        new Parameter()
                        {
                            Value = value,
                            Name = "BusinessEntity:" + businessEntityName + "." + propertyName
                        }
                    }
            }
        });
        return method;
    }

    /// <summary>
    /// Removing a solution that has no entry has no effect.
    /// </summary>
    public void CleanCache(SilverSolution solution)
    {
        if (businessEntitiesCache.ContainsKey(solution.Configuration.ID))
        {
            businessEntitiesCache.Remove(solution.Configuration.ID);
        }
    }

    /// <summary>
    /// Forces a fresh load so subscribers receive the list rebuilt from the current configuration,
    /// not the cached one.
    /// </summary>
    public void InvokeBusinessEntityListAffected(SilverSolution solution)
    {
        CleanCache(solution);
        List<BusinessEntityEditModel> businessEntities = GetList(solution); 
        OnBusinessEntityListAffected?.Invoke(solution, businessEntities);

    }







}
