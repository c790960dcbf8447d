/*
 * Reads the SilverDynamicMenu elements from a solution's building XML and deserializes each into a
 * menu object. Results are cached per solution ID until a reload is forced. Delete edits the
 * in-memory XML document only.
 */
using Silver.Application;
using Silver.Models.SilverMenus;
using System.Collections.Concurrent;
using System.IO;
using System.Xml;
using System.Xml.Serialization;

namespace Silver.Services
{
    public class DynamicMenuService : IDynamicMenuService
    {
        // The menus read for each solution, by solution id.
        private ConcurrentDictionary<string, List<SilverDynamicMenu>> dynamicMenus { get; } = new();

        public List<SilverDynamicMenu> GetList(SilverSolution silverSolution, bool forceReload = false)
        {
            // A cached list is returned only when forceReload is false; otherwise the XML is read
            // again.
            if (dynamicMenus.TryGetValue(silverSolution.Configuration.ID, out List<SilverDynamicMenu>? cached) && !forceReload)
            {
                return cached;
            }

            else
            {
                var nodes = GetNodes(silverSolution);
                var collection = new ConcurrentBag<SilverDynamicMenu>();
                // Nodes are deserialized in parallel into a ConcurrentBag, which loses document
                // order; the list is then sorted by Name.
                Parallel.ForEach(nodes.Cast<XmlNode>(), node =>
                {
                    try
                    {
                        var serializer = new XmlSerializer(typeof(SilverDynamicMenu));
                        using TextReader reader = new StringReader(node.OuterXml);
                        SilverDynamicMenu menu = (SilverDynamicMenu)serializer.Deserialize(reader)!;
                        // Marked unchanged because it was just read from the file.
                        menu.IsChanged = false;
                        collection.Add(menu);
                    }
                    catch (Exception ex)
                    {
                        // Rethrown, so the failure leaves Parallel.ForEach as an
                        // AggregateException and the cache is not updated.
                        throw;
                    }
                });

                dynamicMenus[silverSolution.Configuration.ID] = collection.OrderBy(x => x.Name).ToList();
                return dynamicMenus[silverSolution.Configuration.ID];
            }


        }

        public XmlNodeList GetNodes(SilverSolution solution)
        {
            return solution.BuildingFile.DocumentElement!.SelectNodes("SilverDynamicMenus/SilverDynamicMenu")!;
        }

        public bool Delete(SilverSolution solution, string menuName)
        {
            XmlNode parentNode = solution.BuildingFile.DocumentElement!.SelectSingleNode("SilverDynamicMenus")!;
            // Matches the first SilverDynamicMenu whose name attribute equals menuName exactly.
            XmlNode? nodeToDelete = parentNode?.SelectNodes("SilverDynamicMenu")?.Cast<XmlNode>().FirstOrDefault(x => x.Attributes?["name"]?.Value == menuName);
            if (nodeToDelete != null)
                parentNode!.RemoveChild(nodeToDelete);

            // Returns true whether or not a node was removed, and the cached list is not
            // refreshed.
            return true;
        }
    }
}
