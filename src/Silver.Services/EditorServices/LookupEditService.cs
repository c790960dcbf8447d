/*
 * Loads the lookups in a solution's configuration XML into edit models, caches them per solution
 * ID, and copies, deletes, finds and counts uses of them. GetLookups is what the other methods
 * lean on: on a cache miss it parses the nodes in parallel and raises progress and completion
 * events. Duplicate changes only the cached list. Delete changes the XML and then clears the
 * cache, so the next read reloads it.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Silver.Application;
using Silver.Configuration;
using Silver.Core;
using Silver.Models.EditModel.BusinessEntity;
using Silver.Models.EditModel;
using System.Xml;
using System.Xml.Serialization;
using Silver.Models.EditModel.Lookup;
using System.IO;
using System.Collections.Concurrent;

namespace Silver.Services.EditorServices;

public class LookupEditService : ILookupEditService
{
    private readonly IConfigurationMaintenance configurationMaintenance;
    public event Action OnLoadComplete;
    public event Action<int, int> OnLoadProgress;
    public Errors Errors { get; }
    private List<LookUpEditModel> lookups;
    /// <summary>
    /// Keyed by solution configuration ID; GetLookups returns these same list instances, so edits
    /// callers make to a returned list change the cache.
    /// </summary>
    private Dictionary<string, List<LookUpEditModel>> lookupCache = new Dictionary<string, List<LookUpEditModel>>();


    public LookupEditService(IConfigurationMaintenance configurationMaintenance)
    {
        this.configurationMaintenance = configurationMaintenance;

    }

    public XmlNodeList GetNodes(SilverSolution silverSolution)
    {
        return silverSolution.ConfigurationManager.ConfigurationFile.DocumentElement.SelectNodes("LookUps/LookUp");
    }

    public bool Duplicate(SilverSolution solution, LookUpEditModel lookUp)
    {
        Console.WriteLine("Duplicating lookup");
        var lookUps = GetLookups(solution);

        // Finds the first free suffix: for "Country" with "Country_1" already taken, counter ends
        // at 2 and the copy is "Country_2".
        int counter = 1;
        while (lookUps.Any(x => x.Name == $"{lookUp.Name}_{counter}"))
        {
            counter++;
        }

        LookUpEditModel newLookup = lookUp.Clone();
        newLookup.Name = $"{lookUp.Name}_{counter}";
        newLookup.AttachTracker(new ChangeTracker(), true);
        // The GetLookups call above has filled this entry. The copy goes right after the original,
        // in memory only; if the original is not in the list, IndexOf gives -1 and the copy lands
        // first.
        var cachedLookups = lookupCache[solution.Configuration.ID];
        var index = cachedLookups.IndexOf(lookUp);
        cachedLookups.Insert(index + 1, newLookup);

        return true;
    }

    public bool Delete(string solutionId, string lookupName)
    {
        // If no solution has this ID, null is passed on.
        var solution = SilverApplication.Instance.Solutions.FirstOrDefault(x => x.Configuration.ID == solutionId);
        return Delete(solution, lookupName);
    }

    public bool Delete(SilverSolution solution, string lookupName)
    {
        var res = configurationMaintenance.DeleteLookUp(solution.ConfigurationManager.ConfigurationFile, lookupName);
        // Drops the cached list so the next GetLookups re-reads the XML without the deleted
        // lookup.
        CleanCache(solution);
        return res;
    }

    public List<LookUpEditModel> GetLookups(SilverSolution silverSolution)
    {

        if (lookupCache.ContainsKey(silverSolution.Configuration.ID))
        {
            return lookupCache[silverSolution.Configuration.ID];
        }
        else
        {
            // Each LookUp node is deserialized on its own task. The bag accepts adds from all
            // tasks and the counter is bumped atomically, so progress reports, raised from worker
            // threads, give the total node count and how many are done.
            var nodeList = GetNodes(silverSolution).Cast<XmlNode>().ToList();
            var loadedLookups = new ConcurrentBag<LookUpEditModel>();
            XmlSerializer serializer = new XmlSerializer(typeof(LookUpEditModel));
            int loadCount = 0;
            var tasks = new List<Task>(); // List to hold all tasks
            foreach (XmlNode node in nodeList)
            {
                tasks.Add(Task.Run(() => // Run each iteration in a separate Task
                {
                    using (TextReader reader = new StringReader(node.OuterXml))
                    {
                        var newLookup = (LookUpEditModel)serializer.Deserialize(reader);
                        // Ids are fresh GUIDs on every load, so they change once the cache is
                        // cleared.
                        newLookup.Id = Guid.NewGuid().ToString();
                        newLookup.AttachTracker(new ChangeTracker(), true);
                        loadedLookups.Add(newLookup);
                    }
                    var loaded = Interlocked.Increment(ref loadCount);
                    // Update the progress as each task completes
                    OnLoadProgress?.Invoke(nodeList.Count, loaded);
                }));
            }

            Task.WaitAll(tasks.ToArray());
            
            // The bag keeps no order, so sorting by name gives a predictable list.
            lookups = loadedLookups.OrderBy(x => x.Name).ToList();
            if (lookupCache.ContainsKey(silverSolution.Configuration.ID))
            {
                lookupCache[silverSolution.Configuration.ID] = lookups;
            }
            else
            {
                lookupCache.Add(silverSolution.Configuration.ID, lookups);
            }

            OnLoadComplete?.Invoke();
            return lookups;
        }


    }

    /// <summary>
    /// Counts elements anywhere in the configuration whose controlType is a lookup label, browser
    /// input or drop-down bound to this name, for example "CSSilverDropDownList:Country" for
    /// "Country".
    /// </summary>
    public int LookupUsedAmount(SilverSolution silverSolution, string name)
    {
        string xpathExpression = $"//*[@controlType=\"CSSilverLookUpLabel:{name}\" or @controlType=\"CSSilverBrowserInput:{name}\" or @controlType=\"CSSilverDropDownList:{name}\"]";

        XmlNodeList nodes = silverSolution.ConfigurationManager.ConfigurationFile.SelectNodes(xpathExpression);

        return nodes.Count;
    }

    public void CleanCache(SilverSolution solution)
    {
        if (lookupCache.ContainsKey(solution.Configuration.ID))
        {
            lookupCache.Remove(solution.Configuration.ID);
        }
    }
    /// <summary>
    /// Returns the first lookup with exactly this name, or null, loading the cache first if needed.
    /// </summary>
    public LookUpEditModel GetLookup(SilverSolution silverSolution, string lookupName)
    {
        var lookUps = GetLookups(silverSolution);
        return lookUps.FirstOrDefault(x => x.Name == lookupName);
    }
}
