/*
 * Loads a solution's business entity lists from BusinessEntityLists/BusinessEntityList nodes of
 * its configuration XML, deserializing each on its own task. Each list is linked to its business
 * entity from the business entity service and made to share that entity's change tracker. The
 * lists are sorted, deduplicated by name and cached per solution ID under _cacheLock. Delete edits
 * the configuration through configurationMaintenance, copies its errors, then clears and reloads
 * the cache. The async methods run the synchronous lookups on the thread pool.
 */
using Newtonsoft.Json;
using Silver.Application;
using Silver.Configuration;
using Silver.Core;
using Silver.Models.EditModel;
using Silver.Models.EditModel.BusinessEnitytList;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading.Tasks;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;

namespace Silver.Services.EditorServices;

public class BusinessEntityListEditService : IBusinessEntityListEditService
{
    private readonly IConfigurationMaintenance configurationMaintenance;
    private readonly IBusinessEntityEditService businessEntityEditService;

    public event Action OnLoadComplete;
    public event Action<int, int> OnLoadProgress;

    public Errors Errors { get; private set; }

    /// <summary>
    /// Guarded by _cacheLock. The stored lists are handed out directly, so changes callers make to
    /// them change the cache.
    /// </summary>
    private Dictionary<string, List<BusinessEntityListEditModel>> BusinessEntityListCache = new Dictionary<string, List<BusinessEntityListEditModel>>();


    public BusinessEntityListEditService(IConfigurationMaintenance configurationMaintenance, IBusinessEntityEditService businessEntityEditService)
    {
        this.configurationMaintenance = configurationMaintenance;
        this.businessEntityEditService = businessEntityEditService;
    }

    /// <summary>
    /// Appends to the cached in-memory list only; the configuration XML is not touched, and
    /// CleanCache discards the addition.
    /// </summary>
    public void Add(SilverSolution solution, BusinessEntityListEditModel beel)
    {
        List<BusinessEntityListEditModel> businessEntityLists = GetList(solution);
        businessEntityLists.Add(beel);
    }

    public List<BusinessEntityListEditModel> GetList(string solutionId)
    {
        var solution = SilverApplication.Instance.Solutions.FirstOrDefault(x => x.Configuration.ID == solutionId);
        return GetList(solution);

    }

    private readonly object _cacheLock = new object();

    /// <summary>
    /// Loading happens outside the lock, so concurrent callers may each build a list. The final
    /// locked block keeps whichever list was stored first and returns that one to every caller.
    /// </summary>
    public List<BusinessEntityListEditModel> GetList(SilverSolution silverSolution)
    {
        string solutionId = silverSolution.Configuration.ID;
        lock (_cacheLock)
        {
            if (BusinessEntityListCache.TryGetValue(solutionId, out var cachedList))
            {
                return cachedList;
            }
        }

        lock (_cacheLock)
        {
            if (BusinessEntityListCache.ContainsKey(silverSolution.Configuration.ID))
            {
                return BusinessEntityListCache[silverSolution.Configuration.ID];
            }
        }
        List<XmlNode> nodeList = GetBusinessEntityListNodes(silverSolution).Cast<XmlNode>().ToList();
        var list = new ConcurrentBag<BusinessEntityListEditModel>();
        var serializer = new XmlSerializer(typeof(BusinessEntityListEditModel));

        int loadCount = 0;
        // Business entities are loaded before the tasks start, which may trigger that service's
        // own load and events.
        var businessEntities = businessEntityEditService.GetList(silverSolution);
        var tasks = new List<Task>();
        foreach (XmlNode node in nodeList)
        {
            tasks.Add(Task.Run(() =>
            {
                try
                {
                    using (TextReader reader = new StringReader(node.OuterXml))
                    {
                        BusinessEntityListEditModel businessEntityList = (BusinessEntityListEditModel)serializer.Deserialize(reader);
                        var businessEntity = businessEntities.FirstOrDefault(x => x.Name == businessEntityList.BusinessEntityName);
                        businessEntityList.BusinessEntity = businessEntity;
                        // Checking and attaching inside the lock means that when several lists
                        // refer to one entity, only one tracker is attached to it.
                        lock (_cacheLock)
                        {
                            if(businessEntity != null && businessEntity.ChangeTracker == null)
                            {
                                businessEntity.AttachTracker(new ChangeTracker(), true);
                            }
                        }
                        // Sharing the entity's tracker records list and entity edits together. A
                        // list whose entity was not found gets its own tracker.
                        businessEntityList.AttachTracker(businessEntity?.ChangeTracker ?? new ChangeTracker(), true);

                        list.Add(businessEntityList);
                    }
                    var loaded = Interlocked.Increment(ref loadCount);
                    OnLoadProgress?.Invoke(nodeList.Count, loaded);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    throw;
                }
            }));
        }
        Task.WaitAll(tasks.ToArray());
        // DistinctBy keeps the first list for each name. The bag's order is unspecified, so with
        // two "OrderList" nodes, which one survives is not fixed.
        var result = list.OrderBy(x=>x.Name).ToList().DistinctBy(x=>x.Name).ToList();
        lock (_cacheLock)
        {
            if (!BusinessEntityListCache.ContainsKey(solutionId))
                BusinessEntityListCache.Add(solutionId, result);

            return BusinessEntityListCache[solutionId];
        }
    }


    public XmlNodeList GetBusinessEntityListNodes(SilverSolution solution)
    {
        return solution.ConfigurationManager.ConfigurationFile.DocumentElement.SelectNodes("BusinessEntityLists/BusinessEntityList");
    }

    public bool Delete(string solutionId, string businessEntityListName)
    {
        var solution = SilverApplication.Instance.Solutions.FirstOrDefault(x => x.Configuration.ID == solutionId);
        return Delete(solution, businessEntityListName);
    }

    /// <summary>
    /// Errors is replaced only when the maintenance call reported errors. Otherwise the previous
    /// value stays.
    /// </summary>
    public bool Delete(SilverSolution solution, string businessEntityListName)
    {
        bool result = configurationMaintenance.DeleteBusinessEntityList(solution.ConfigurationManager.ConfigurationFile, businessEntityListName);
        if (configurationMaintenance.Errors.Count > 0)
        {
            Errors = configurationMaintenance.Errors;
        }
        CleanCache(solution);
        GetList(solution);
        return result;
    }

    /// <summary>
    /// Runs Get on the thread pool so a first, uncached load does not block the caller.
    /// </summary>
    public async Task<BusinessEntityListEditModel> GetAsync(SilverSolution solution, string businessEntityListName)
    {
        return await Task.Run(() =>
        {
            return Get(solution, businessEntityListName);
        });
    }

    public BusinessEntityListEditModel Get(SilverSolution solution, string businessEntityListName)
    {
        List<BusinessEntityListEditModel> businessEntityLists = GetList(solution);
        return businessEntityLists.FirstOrDefault(x => x.Name == businessEntityListName);
    }

    public async Task<List<BusinessEntityListEditModel>> GetByBusinessEntityNameAsync(SilverSolution solution, string businessEntityName)
    {
        return await Task.Run(() =>
        {
            return GetByBusinessEntityName(solution, businessEntityName);
        });

    }

    /// <summary>
    /// Filters on an exact BusinessEntityName match; the result is empty when no list refers to
    /// that entity.
    /// </summary>
    public List<BusinessEntityListEditModel> GetByBusinessEntityName(SilverSolution solution, string businessEntityName)
    {
        List<BusinessEntityListEditModel> businessEntityLists = GetList(solution);
        return businessEntityLists.Where(x => x.BusinessEntityName == businessEntityName).ToList();
    }

    /// <summary>
    /// Locked so that removal cannot interleave with GetList's reads and writes of the cache.
    /// </summary>
    public void CleanCache(SilverSolution solution)
    {
        lock (_cacheLock)
        {
            if (BusinessEntityListCache.ContainsKey(solution.Configuration.ID))
            {
                BusinessEntityListCache.Remove(solution.Configuration.ID);
            }
        }
    }
}
