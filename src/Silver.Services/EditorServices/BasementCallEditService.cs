/*
 * Loads and caches basement-call edit models read from the BasementCalls/BasementCall elements of
 * one solution's configuration at a time. GetList holds a lock while it checks the cache. On a
 * miss, a forced reload or a different solution, it deserializes the nodes in parallel, sorts them
 * by Name and records which solution the list belongs to. The lookups by name or value load first
 * when the cache is empty or belongs to another solution. Delete removes the element through the
 * maintenance service and then forces a reload.
 */
using System.Xml.Serialization;
using System.Xml;
using Silver.Application;
using Silver.Blazor.Editor.Services;
using Silver.Configuration;
using Silver.Core;
using Silver.Models.EditModel;
using Silver.Models.EditModel.BusinessEntity;
using Silver.Models.ViewModels;
using System.Collections.Concurrent;
using Silver.Models.EditModel.BasementCalls;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;


namespace Silver.Services.EditorServices
{
    public class BasementCallEditService : IBasementCallEditService
    {
        /// <summary>
        /// Holds one solution's list at a time; cachedSolutionId records which one, and loading
        /// another solution replaces it.
        /// </summary>
        private List<BasementCallEditModel>? basementCalls = null;
        private string cachedSolutionId = null;

        private bool isLoading = false;
        // Held while the list is looked up or loaded.
        private readonly Lock loadLock = new();
        private readonly IConfigurationMaintenance configurationMaintenance;

        public BasementCallEditService(IConfigurationMaintenance configurationMaintenance) 
        {
            this.configurationMaintenance = configurationMaintenance;
        }

        public event Action<int, int>? OnLoadProgress;

        public Errors? Errors { get; }

        public event Action? OnLoadComplete;


        public List<BasementCallEditModel> GetList(string solutionId)
        {
            var solution = SilverApplication.Instance.Solutions.FirstOrDefault(x => x.Configuration.ID == solutionId);
            return GetList(solution);
        }

        public List<BasementCallEditModel>? GetList(SilverSolution silverSolution, bool forceReload = false)
        {
            using Lock.Scope loading = loadLock.EnterScope();
            while (isLoading)
            { 
            }
            // The cache is reused only for the same solution ID and when no reload is forced.
            if (basementCalls != null && !forceReload && silverSolution.Configuration.ID == cachedSolutionId)
            {
                return basementCalls;
            }

            isLoading = true; 
            try
            {
            var nodeList = this.GetNodes(silverSolution).Cast<XmlNode>().ToList();

            var bag = new ConcurrentBag<BasementCallEditModel>();
            int loadCount = 0;

            // A failure in any node surfaces as an AggregateException after the loop; the finally
            // block still clears isLoading and the previous list stays cached.
            Parallel.ForEach(nodeList.Cast<XmlNode>(), node =>
            {
                try
                {
                    // Create a new serializer for each task
                    var taskSerializer = new XmlSerializer(typeof(BasementCallEditModel));
                    using (TextReader reader = new StringReader(node.OuterXml))
                    {
                        // Deserialize each node using its own serializer
                        var item = (BasementCallEditModel)taskSerializer.Deserialize(reader);
                        item.AttachTracker(new ChangeTracker(), true);

                        bag.Add(item);
                    }

                    Interlocked.Increment(ref loadCount);
                    // Arguments are (total nodes, loaded so far), raised from parallel workers in
                    // no fixed order.
                    OnLoadProgress?.Invoke(nodeList.Count, loadCount);
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    throw;
                }
            });

            // Sorting gives a repeatable order, since the bag has none.
            basementCalls = bag.OrderBy(x => x.Name).ToList();
            cachedSolutionId = silverSolution.Configuration.ID;
            }
            finally
            {
            isLoading = false;
            }
            // Raised while the lock scope is still held; the scope ends when the method returns.
            OnLoadComplete?.Invoke();
            return basementCalls;
        }

        public XmlNodeList GetNodes(SilverSolution solution)
        {
            return solution.ConfigurationManager
                .ConfigurationFile
                .DocumentElement
                .SelectNodes("BasementCalls/BasementCall");
        }

        public void Delete(SilverSolution solution, BasementCallEditModel bc)
        {
            configurationMaintenance.DeleteBasementCall(solution.ConfigurationManager.ConfigurationFile, bc.Name);
            // forceReload rebuilds the list from the XML so that the deleted call no longer
            // appears.
            this.basementCalls = this.GetList(solution, true);
        }

        public BasementCallEditModel GetBasementCallByName(SilverSolution silverSolution, string basementCallName)
        {
            if (basementCalls == null || silverSolution.Configuration.ID != cachedSolutionId)
            { 
                this.GetList(silverSolution);
            }
            // Returns null when no call has this Name.
            return basementCalls.FirstOrDefault(x => x.Name == basementCallName);
        }

        public BasementCallEditModel GetBasementCall(SilverSolution silverSolution, string basementCall)
        {
            if (basementCalls == null || silverSolution.Configuration.ID != cachedSolutionId)
            {
                this.GetList(silverSolution);
            }
            // Matches on BasementCallValue rather than Name; returns null when nothing matches.
            return basementCalls.FirstOrDefault(x => x.BasementCallValue == basementCall);
        }
    }
}
