/*
 * Merges an XML fragment into the solution's configuration document. It first finds the parent
 * element by XPath and creates it under the root element when it is missing. It then either
 * replaces the child whose name attribute matches nodeName or appends the fragment as the parent's
 * last child.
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
namespace Silver.Services.EditorServices

{
    public class BaseEditorService
    {
        protected void ApplyChange(SilverSolution solution, string nodeString, string nodeName, string parentNodeName, string childNodeName)
        {
            var parent = solution.ConfigurationManager.ConfigurationFile.SelectSingleNode("//" + parentNodeName);
            if (parent == null)
            {
                // The new element takes only the last segment of the path as its name and is
                // appended directly under the document element, then looked up again by the full
                // path.
                parent = solution.ConfigurationManager.ConfigurationFile.CreateElement(parentNodeName.Split('/').Last());
                solution.ConfigurationManager.ConfigurationFile.DocumentElement.AppendChild(parent);
                parent = solution.ConfigurationManager.ConfigurationFile.SelectSingleNode("//" + parentNodeName);
            }
            XmlNode oldNode = solution.ConfigurationManager.ConfigurationFile.SelectSingleNode($"//{parentNodeName}/{childNodeName}[@name='{nodeName}']");
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(nodeString);
            // The fragment is parsed into its own XmlDocument, so it must be deep-imported before
            // it can be inserted into the configuration document.
            XmlNode node = solution.ConfigurationManager.ConfigurationFile.ImportNode(doc.DocumentElement, true);

            if (oldNode != null)
            {

                oldNode.ParentNode.ReplaceChild(node, oldNode);
                Console.WriteLine(nodeString);
            }
            else
            {
                // When the parent has no children, LastChild is null and InsertAfter places the
                // node at the beginning, which leaves it as the only child.
                parent.InsertAfter(node, parent.LastChild);
            }
        }
    }
}
