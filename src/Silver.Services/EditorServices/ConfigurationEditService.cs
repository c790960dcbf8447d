/*
 * Loads every solution from the application's XML configuration into edit models, caches the list
 * sorted by name, and keeps that cache in step when a solution is saved. Solution nodes are
 * deserialized in parallel, each given authorizations read from its node and a new change tracker,
 * with progress reported per node. One lock guards both the load and the cache, so callers never
 * see a half-built list.
 */
using Silver.Application;
using Silver.Configuration.Authorizations;
using Silver.Models.EditModel;
using Silver.Models.EditModel.Solution;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Serialization;

namespace Silver.Services.EditorServices
{
    public class ConfigurationEditService : IConfigurationEditService
    {
        private List<SASolutionEditModel> solutionConfigurations;
        private readonly IEditorService editorService;
        public event Action<int, int> OnLoadProgress;
        public event Action OnLoadComplete;

        private readonly object loadLock = new object();

        public ConfigurationEditService(IEditorService editorService)
        {
            this.editorService = editorService;
        }

        /// <summary>
        /// A cached list is returned inside the lock without raising events; only a real load
        /// raises OnLoadComplete, after the lock is released. If any node fails, Parallel.ForEach
        /// rethrows in an AggregateException and the cache is left as it was.
        /// </summary>
        public List<SASolutionEditModel> GetSolutionConfigurations(bool forceReload = false)
        {
            List<SASolutionEditModel> result;
            lock (loadLock)
            {
                if (solutionConfigurations != null && !forceReload)
                    return solutionConfigurations;

                List<XmlNode> nodeList = SilverApplication.Instance.Configuration.ApplicationDocument.SelectNodes("//Solutions/Solution").Cast<XmlNode>().ToList();

                var list = new ConcurrentBag<SASolutionEditModel>();

                var loadCount = 0;
                Parallel.ForEach(nodeList.Cast<XmlNode>(), node =>
                {
                    try
                    {
                        XmlSerializer serializer = new XmlSerializer(typeof(SASolutionEditModel));

                        using (TextReader reader = new StringReader(node.OuterXml))
                        {
                            var deserialized = (SASolutionEditModel)serializer.Deserialize(reader);
                            deserialized.Authorizations = AuthorizationConfigurationSerializer.Read(node, deserialized.SolutionID);
                            deserialized.AttachTracker(new ChangeTracker(), true);
                            list.Add(deserialized);
                        }

                        // Workers run concurrently, so the counter is incremented atomically;
                        // progress events come from worker threads and may arrive out of count
                        // order.
                        var count = Interlocked.Increment(ref loadCount);
                        OnLoadProgress?.Invoke(nodeList.Count, count);
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine(ex.Message);
                        throw;
                    }

                });

                // ConcurrentBag keeps no order, so sorting by Name gives a stable list.
                solutionConfigurations = list.OrderBy(x => x.Name).ToList();
                result = solutionConfigurations;
            }
            OnLoadComplete?.Invoke();
            return result;
        }

        public void SaveSolution(SASolutionEditModel solutionEditModel)
        {
            editorService.ApplyChange(solutionEditModel);

            lock (loadLock)
            {
                if (solutionConfigurations != null)
                {
                    // Replaces the cached entry with the same SolutionID or appends a new one at
                    // the end, outside the name order; with no cache loaded yet, nothing is cached
                    // here.
                    var existing = solutionConfigurations.FindIndex(x => x.SolutionID == solutionEditModel.SolutionID);
                    if (existing < 0)
                        solutionConfigurations.Add(solutionEditModel);
                    else
                        solutionConfigurations[existing] = solutionEditModel;
                }
            }


        }
    }
}
