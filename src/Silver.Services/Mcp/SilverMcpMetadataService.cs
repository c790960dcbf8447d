/*
 * Answers read-only queries about business controllers and business entities by walking the
 * configuration XML of the current solution. Each public method fetches the solution and its
 * loaded document afresh, then moves through container/element pairs under the root with
 * GetChildElements, matches elements by their name attribute case-insensitively with FindByName,
 * and copies attributes into the summary and specification types. A controller's own
 * SilverBusinessEntities entries resolve through the root-level SilverBusinessEntities list to a
 * business entity name, falling back to the entry's own name. Lookups that match nothing return
 * null, while a missing solution or configuration throws InvalidOperationException.
 */
using Silver.Application;
using System.Xml;

namespace Silver.Services.Mcp;

/// <summary>
/// Attribute values of one BusinessController element; each property is null when its attribute is
/// absent.
/// </summary>
public sealed class SilverMcpControllerSummary
{
    public string Name { get; init; }

    public string UiName { get; init; }

    public string Description { get; init; }

    public string Group { get; init; }

    public string SubGroup { get; init; }
}

/// <summary>
/// One entry of a controller's own SilverBusinessEntities list, with its name already resolved to a
/// business entity name.
/// </summary>
public sealed class SilverMcpControllerEntityReference
{
    public string Name { get; init; }

    public string BusinessEntityName { get; init; }

    /// <summary>
    /// Set to "Main" when the entry has no behaviour attribute.
    /// </summary>
    public string Behaviour { get; init; }

    /// <summary>
    /// True when the active attribute is absent or does not parse as a boolean.
    /// </summary>
    public bool Active { get; init; }
}

public sealed class SilverMcpControllerSpecification
{
    public string SolutionId { get; init; }

    public string SolutionName { get; init; }

    public SilverMcpControllerSummary Controller { get; init; }

    public IReadOnlyList<SilverMcpControllerEntityReference> BusinessEntities { get; init; }

    /// <summary>
    /// The controller element's OuterXml, so it includes all of its child elements.
    /// </summary>
    public string ConfigurationXml { get; init; }
}

public sealed class SilverMcpBusinessEntitySummary
{
    public string Name { get; init; }

    public string UiName { get; init; }

    public string Description { get; init; }

    public string Version { get; init; }

    /// <summary>
    /// Set to "SingleEntity" when the composition attribute is absent.
    /// </summary>
    public string Composition { get; init; }

    public string DefaultBusinessController { get; init; }
}

public sealed class SilverMcpBusinessEntitySpecification
{
    public string SolutionId { get; init; }

    public string SolutionName { get; init; }

    /// <summary>
    /// Null when the specification comes from GetBusinessEntityByName, which has no controller
    /// context.
    /// </summary>
    public string ControllerName { get; init; }

    public string SilverBusinessEntityName { get; init; }

    public SilverMcpBusinessEntitySummary BusinessEntity { get; init; }

    public string ConfigurationXml { get; init; }
}

public sealed class SilverMcpMetadataService : ISilverMcpMetadataService
{
    private readonly ISolutionService solutionService;

    public SilverMcpMetadataService(ISolutionService solutionService)
    {
        this.solutionService = solutionService;
    }

    /// <summary>
    /// Controllers whose name is missing or whitespace are dropped, duplicates are kept, and the
    /// order ignores case, so "alpha" sorts before "Beta".
    /// </summary>
    public IReadOnlyList<string> GetAvailableControllersNames()
    {
        SilverSolution solution = GetCurrentSolution();
        XmlDocument document = GetConfigurationDocument(solution);

        return GetChildElements(document.DocumentElement, "BusinessControllers", "BusinessController")
            .Select(controller => GetAttribute(controller, "name"))
            .Where(name => !string.IsNullOrWhiteSpace(name))
            .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// FindByName takes the first case-insensitive match in document order, so "orders" finds a
    /// controller named "Orders"; a null or whitespace controllerName yields null.
    /// </summary>
    public SilverMcpControllerSpecification GetController(string controllerName)
    {
        SilverSolution solution = GetCurrentSolution();
        XmlDocument document = GetConfigurationDocument(solution);

        var controllerNode = FindByName(
            GetChildElements(document.DocumentElement, "BusinessControllers", "BusinessController"),
            controllerName);

        if (controllerNode == null)
        {
            return null;
        }

        // References keep the order of the controller's own list, and each is resolved against the
        // root-level list.
        IReadOnlyList<SilverMcpControllerEntityReference> businessEntities = GetControllerEntityReferences(document, controllerNode);

        return new SilverMcpControllerSpecification
        {
            SolutionId = solution.Configuration.ID,
            SolutionName = solution.Configuration.Name,
            Controller = CreateControllerSummary(controllerNode),
            BusinessEntities = businessEntities,
            ConfigurationXml = controllerNode.OuterXml
        };
    }

    /// <summary>
    /// Every BusinessEntity element is included, even one without a name; the ignore-case comparer
    /// places null names first.
    /// </summary>
    public IReadOnlyList<SilverMcpBusinessEntitySummary> GetAvailableBusinessEntities()
    {
        SilverSolution solution = GetCurrentSolution();
        XmlDocument document = GetConfigurationDocument(solution);

        return GetBusinessEntityNodes(document)
            .Select(CreateBusinessEntitySummary)
            .OrderBy(entity => entity.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    /// <summary>
    /// Returns null when the controller is not found, has no entity entries, or resolves to a name
    /// absent from the BusinessEntities catalogue.
    /// </summary>
    public SilverMcpBusinessEntitySpecification GetBusinessEntityByControllerName(string controllerName)
    {
        SilverSolution solution = GetCurrentSolution();
        XmlDocument document = GetConfigurationDocument(solution);

        var controllerNode = FindByName(
            GetChildElements(document.DocumentElement, "BusinessControllers", "BusinessController"),
            controllerName);

        if (controllerNode == null)
        {
            return null;
        }

        IReadOnlyList<XmlElement> controllerEntityNodes = GetChildElements(controllerNode, "SilverBusinessEntities", "SilverBusinessEntity");
        // An entry without a behaviour attribute does not equal "Main" here, so with entries A
        // (behaviour="Detail") and then B (no attribute), the fallback picks A.
        XmlElement controllerEntityNode = controllerEntityNodes.FirstOrDefault(node => AttributeEquals(node, "behaviour", "Main"))
            ?? controllerEntityNodes.FirstOrDefault();

        if (controllerEntityNode == null)
        {
            return null;
        }

        string silverBusinessEntityName = GetAttribute(controllerEntityNode, "name");

        // The top-level SilverBusinessEntities entry with this name maps it to a business entity
        // through its businessEntityName attribute; without one, the name itself is used.
        XmlElement silverBusinessEntityNode = FindByName(
            GetChildElements(document.DocumentElement, "SilverBusinessEntities", "SilverBusinessEntity"),
            silverBusinessEntityName);

        // When no root-level entry matches, silverBusinessEntityNode is null, GetAttribute returns
        // null, and the entry's own name is used.
        string businessEntityName = GetAttribute(silverBusinessEntityNode, "businessEntityName");
        if (string.IsNullOrWhiteSpace(businessEntityName))
        {
            businessEntityName = silverBusinessEntityName;
        }

        return CreateBusinessEntitySpecification(solution, document, businessEntityName, controllerName, silverBusinessEntityName);
    }

    /// <summary>
    /// Goes straight to the catalogue by name, so both controller-related fields of the result stay
    /// null.
    /// </summary>
    public SilverMcpBusinessEntitySpecification GetBusinessEntityByName(string businessEntityName)
    {
        SilverSolution solution = GetCurrentSolution();
        XmlDocument document = GetConfigurationDocument(solution);

        return CreateBusinessEntitySpecification(solution, document, businessEntityName, null, null);
    }

    /// <summary>
    /// Every public method starts here, so without a current solution none of them return a value.
    /// </summary>
    private SilverSolution GetCurrentSolution()
    {
        SilverSolution solution = solutionService.GetCurrentSolution();
        if (solution == null)
        {
            throw new InvalidOperationException("The authenticated Silver session does not have a current solution.");
        }

        return solution;
    }

    /// <summary>
    /// A null ConfigurationManager, a null file and a document without a root element all lead to
    /// the same exception, so later code can use DocumentElement without null checks.
    /// </summary>
    private static XmlDocument GetConfigurationDocument(SilverSolution solution)
    {
        XmlDocument document = solution.ConfigurationManager?.ConfigurationFile;
        if (document?.DocumentElement == null)
        {
            throw new InvalidOperationException("The current Silver solution does not have a loaded configuration.");
        }

        return document;
    }

    /// <summary>
    /// Returns null when businessEntityName is null, whitespace or not present in the catalogue.
    /// </summary>
    private static SilverMcpBusinessEntitySpecification CreateBusinessEntitySpecification(
        SilverSolution solution,
        XmlDocument document,
        string businessEntityName,
        string controllerName,
        string silverBusinessEntityName)
    {
        // Business entities live under BusinessEntities/BusinessEntity, addressed by name attribute.
        XmlElement businessEntityNode = FindByName(GetBusinessEntityNodes(document), businessEntityName);

        if (businessEntityNode == null)
        {
            return null;
        }

        return new SilverMcpBusinessEntitySpecification
        {
            SolutionId = solution.Configuration.ID,
            SolutionName = solution.Configuration.Name,
            ControllerName = controllerName,
            SilverBusinessEntityName = silverBusinessEntityName,
            BusinessEntity = CreateBusinessEntitySummary(businessEntityNode),
            ConfigurationXml = businessEntityNode.OuterXml
        };
    }

    /// <summary>
    /// The root-level list is read once and shared by every reference rather than re-read per
    /// entry.
    /// </summary>
    private static IReadOnlyList<SilverMcpControllerEntityReference> GetControllerEntityReferences(XmlDocument document, XmlElement controllerNode)
    {
        IReadOnlyList<XmlElement> silverBusinessEntityNodes = GetChildElements(document.DocumentElement, "SilverBusinessEntities", "SilverBusinessEntity");

        return GetChildElements(controllerNode, "SilverBusinessEntities", "SilverBusinessEntity")
            .Select(controllerEntityNode => CreateControllerEntityReference(controllerEntityNode, silverBusinessEntityNodes))
            .ToList();
    }

    /// <summary>
    /// Resolution mirrors GetBusinessEntityByControllerName: an entry named "Cust" whose root-level
    /// counterpart has businessEntityName="Customer" resolves to Customer; with no counterpart it
    /// resolves to "Cust".
    /// </summary>
    private static SilverMcpControllerEntityReference CreateControllerEntityReference(
        XmlElement controllerEntityNode,
        IEnumerable<XmlElement> silverBusinessEntityNodes)
    {
        string silverBusinessEntityName = GetAttribute(controllerEntityNode, "name");
        XmlElement silverBusinessEntityNode = FindByName(silverBusinessEntityNodes, silverBusinessEntityName);

        string businessEntityName = GetAttribute(silverBusinessEntityNode, "businessEntityName");
        if (string.IsNullOrWhiteSpace(businessEntityName))
        {
            businessEntityName = silverBusinessEntityName;
        }

        return new SilverMcpControllerEntityReference
        {
            Name = silverBusinessEntityName,
            BusinessEntityName = businessEntityName,
            Behaviour = GetAttribute(controllerEntityNode, "behaviour") ?? "Main",
            Active = GetBooleanAttribute(controllerEntityNode, "active", true)
        };
    }

    private static SilverMcpControllerSummary CreateControllerSummary(XmlElement node)
    {
        return new SilverMcpControllerSummary
        {
            Name = GetAttribute(node, "name"),
            UiName = GetAttribute(node, "uiName"),
            Description = GetAttribute(node, "description"),
            Group = GetAttribute(node, "group"),
            SubGroup = GetAttribute(node, "subGroup")
        };
    }

    private static SilverMcpBusinessEntitySummary CreateBusinessEntitySummary(XmlElement node)
    {
        return new SilverMcpBusinessEntitySummary
        {
            Name = GetAttribute(node, "name"),
            UiName = GetAttribute(node, "uiName"),
            Description = GetAttribute(node, "description"),
            Version = GetAttribute(node, "version"),
            Composition = GetAttribute(node, "composition") ?? "SingleEntity",
            DefaultBusinessController = GetAttribute(node, "defaultBusinessController")
        };
    }

    // Reads the BusinessEntities/BusinessEntity catalogue under the document root.
    private static IReadOnlyList<XmlElement> GetBusinessEntityNodes(XmlDocument document)
    {
        return GetChildElements(document.DocumentElement, "BusinessEntities", "BusinessEntity");
    }

    /// <summary>
    /// Looks only at direct children, takes the first container with the given name and ignores any
    /// later ones, and compares element names case-sensitively. For
    /// &lt;Root&gt;&lt;BusinessControllers&gt;&lt;BusinessController
    /// name="X"/&gt;&lt;/BusinessControllers&gt;&lt;/Root&gt;, asking for ("BusinessControllers",
    /// "BusinessController") returns the one X element. A null parent or a missing container gives
    /// an empty array.
    /// </summary>
    private static IReadOnlyList<XmlElement> GetChildElements(XmlElement parent, string containerName, string elementName)
    {
        if (parent == null)
        {
            return Array.Empty<XmlElement>();
        }

        XmlElement container = parent.ChildNodes
            .OfType<XmlElement>()
            .FirstOrDefault(element => element.Name == containerName);

        if (container == null)
        {
            return Array.Empty<XmlElement>();
        }

        return container.ChildNodes
            .OfType<XmlElement>()
            .Where(element => element.Name == elementName)
            .ToList();
    }

    /// <summary>
    /// A null or whitespace name matches nothing, so elements without a name attribute are never
    /// returned.
    /// </summary>
    private static XmlElement FindByName(IEnumerable<XmlElement> nodes, string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        return nodes.FirstOrDefault(node => string.Equals(GetAttribute(node, "name"), name, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Case-insensitive, and a missing attribute never equals a non-null expected value.
    /// </summary>
    private static bool AttributeEquals(XmlElement node, string attributeName, string expectedValue)
    {
        return string.Equals(GetAttribute(node, attributeName), expectedValue, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// bool.TryParse accepts "true" or "FALSE" in any case and with surrounding whitespace; values
    /// such as "1" or "yes" fall back to defaultValue.
    /// </summary>
    private static bool GetBooleanAttribute(XmlElement node, string attributeName, bool defaultValue)
    {
        string value = GetAttribute(node, attributeName);
        return bool.TryParse(value, out bool parsedValue) ? parsedValue : defaultValue;
    }

    /// <summary>
    /// XmlElement.GetAttribute returns an empty string for a missing attribute, so the HasAttribute
    /// check makes absence null; the ?? defaults elsewhere then apply only to absent attributes,
    /// and behaviour="" stays empty.
    /// </summary>
    private static string GetAttribute(XmlElement node, string attributeName)
    {
        return node == null || !node.HasAttribute(attributeName)
            ? null
            : node.GetAttribute(attributeName);
    }
}
