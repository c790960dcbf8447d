/*
 * Turns a controller name into a ready SilverBusinessController by following name references
 * through the solution's configuration XML. BaseEntityStore resolves a base entity's OLE DB
 * domain, decrypts its connection string and maps base property names to column names. Create then
 * re-keys those columns under the business entity's own property names. Property builds each
 * property from its business element and its base element. Where-clauses and method callers are
 * read with XmlSerializer instances cached in static fields that all calls share.
 */
using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Serialization;
using Silver.Application;
using Silver.BusinessEntities;
using Silver.Configuration;
using Silver.Models.Actions;
using Silver.Models.EditModel;
using Silver.Models.EditModel.CopyAction;
using Silver.Security;

namespace Silver.BusinessControllers;

// Builds a business controller from its solution's configuration XML: controller → silver business entity →
// business entity → base entity → business object (table) → OLE DB domain.
internal static class BusinessControllerFactory
{
    /// <summary>
    /// A null result means only that no controller has this name. When listName is given, it
    /// overrides the main list; when it is null, the list comes from the silver business entity's
    /// MainList.
    /// </summary>
    public static SilverBusinessController Create(SilverSolution solution, string name, string listName)
    {
        // Every lookup starts at the root of the solution's configuration document, so names
        // resolve across the whole file.
        XmlElement root = solution.ConfigurationManager.ConfigurationFile.DocumentElement;
        // Node compares the name attribute exactly, so a name that differs only in case finds
        // nothing.
        XmlElement controller = Node(root, "BusinessControllers/BusinessController", name);
        if (controller == null)
        {
            return null;
        }

        // The controller names its silver business entity through the first
        // SilverBusinessEntities/SilverBusinessEntity child. If there is no such child, the name
        // is null and Node finds no element.
        XmlElement sbe = Node(root, "SilverBusinessEntities/SilverBusinessEntity",
            controller.SelectSingleNode("SilverBusinessEntities/SilverBusinessEntity/@name")?.Value);
        // The business entity is found through the silver entity's businessEntityName attribute.
        XmlElement entity = Node(root, "BusinessEntities/BusinessEntity", sbe.GetAttribute("businessEntityName"));
        // The business entity's <BaseEntity> child names the base entity it uses and lists the
        // base properties it exposes, each under its own name.
        XmlElement usedBaseEntity = (XmlElement)entity.SelectSingleNode("BaseEntity");
        // The base entity's definition supplies each property's base attributes and the
        // businessObjectName used below.
        XmlElement baseEntity = Node(root, "BaseEntities/BaseEntity", usedBaseEntity.GetAttribute("name"));
        // The keys of baseStore.Columns are base property names. Its connection and table are
        // copied, and its Columns are used only to translate names in the loop.
        BusinessEntityStore baseStore = BaseEntityStore(solution, usedBaseEntity.GetAttribute("name"));
        // A separate store is built so its Columns can be keyed by business entity property names,
        // which the controller's Create, Update and Delete look up through Store.Columns[p.Name].
        BusinessEntityStore store = new() { ConnectionString = baseStore.ConnectionString, Table = baseStore.Table };
        // The template gets only configuration and security here; its properties are added in the
        // loop. Security flags stay strings and are null when the attribute is absent.
        BusinessEntity template = new()
        {
            Configuration = new BusinessEntityConfiguration
            {
                Name = entity.GetAttribute("name"),
                UiName = entity.GetAttribute("uiName"),
                Security = new BusinessEntitySecurity
                {
                    Create = Attribute(entity, "Security/@create"),
                    Retrieve = Attribute(entity, "Security/@retrieve"),
                    Update = Attribute(entity, "Security/@update"),
                    Delete = Attribute(entity, "Security/@delete"),
                    CreateMethod = Method(entity, "Security/CreateMethod"),
                    RetrieveMethod = Method(entity, "Security/RetrieveMethod"),
                    UpdateMethod = Method(entity, "Security/UpdateMethod"),
                    DeleteMethod = Method(entity, "Security/DeleteMethod")
                }
            }
        };
        // Only properties listed under the business entity's BaseEntity are exposed. A base
        // property that is not listed gets no column in store and no property in the template.
        foreach (XmlElement property in usedBaseEntity.SelectNodes("Property").OfType<XmlElement>())
        {
            string basePropertyName = property.GetAttribute("baseEntityPropertyName");
            // First throws when the base entity defines no property with this
            // baseEntityPropertyName.
            XmlElement baseProperty = baseEntity.SelectNodes("Properties/Property").OfType<XmlElement>()
                .First(p => p.GetAttribute("baseEntityPropertyName") == basePropertyName);
            // Example: business property CustomerName on base property NAME, whose column is
            // CUST_NAME, gives store.Columns["CustomerName"] = "CUST_NAME". BaseEntityStore filled
            // an entry for each base property, and First found this one.
            store.Columns[property.GetAttribute("name")] = baseStore.Columns[basePropertyName];
            template.Properties.Add(Property(property, baseProperty, baseEntity.GetAttribute("name")));
        }

        // listName takes precedence over the MainList configured on the silver business entity;
        // both may be null.
        string mainListName = listName ?? Attribute(sbe, "MainList/BusinessEntityList/@name");
        // BusinessEntityListName keeps the caller's listName, not mainListName, so it stays null
        // when none was given. The main entity shares the same store object, and the template
        // becomes its Data, which InstantiateBusinessEntity passes to Store.NewEntity.
        SilverBusinessController result = new()
        {
            Store = store,
            BusinessEntityListName = listName,
            Configuration = new BusinessControllerConfiguration
            {
                Name = name,
                MainListConfiguration = new BusinessEntityListConfiguration
                {
                    Name = mainListName,
                    Base = new BusinessEntityListBaseConfiguration
                    {
                        NavigationUrl = Attribute(Node(root, "BusinessEntityLists/BusinessEntityList", mainListName), "@navigationUrl")
                    }
                }
            },
            MainBusinessEntity = new SilverBusinessEntity
            {
                Name = sbe.GetAttribute("name"),
                Configuration = new SilverBusinessEntityConfiguration { Name = sbe.GetAttribute("name"), DisplayText = sbe.GetAttribute("displayText") },
                Data = template,
                Store = store
            }
        };
        // Each sub-controller refers to another controller and list by name only; neither is built
        // here.
        foreach (XmlElement subController in controller.SelectNodes("SubControllers/SubController").OfType<XmlElement>())
        {
            // A missing <Where> gives an empty ConstraintsEditModel, so no sub-controller built
            // here has a null Where.
            XmlNode where = subController.SelectSingleNode("Where");
            result.Configuration.SubControllers.Add(new BusinessSubController
            {
                Id = subController.GetAttribute("id"),
                BusinessController = subController.GetAttribute("businessController"),
                BusinessEntityListName = subController.GetAttribute("businessEntityListName"),
                Where = where == null ? new ConstraintsEditModel() : (ConstraintsEditModel)WhereSerializer.Deserialize(new XmlNodeReader(where))
            });
        }

        // successUrl stays null when the attribute is absent, because GetAttribute would give an
        // empty string. The other fields become empty strings when missing.
        result.ExtendedMethods.AddRange(controller.SelectNodes("ExtendedMethods/ExtendedMethod").OfType<XmlElement>()
            .Select(m => new ExtendedMethod
            {
                Name = m.GetAttribute("name"), Type = m.GetAttribute("type"), Method = m.GetAttribute("method"),
                SuccessUrl = m.HasAttribute("successUrl") ? m.GetAttribute("successUrl") : null
            }));
        // One business object is recorded: the base entity's businessObjectName, with its domain
        // fixed to OleDB, the only domain BaseEntityStore reads.
        result.BusinessObjects.Add(new BusinessObjectEditModel { Name = baseEntity.GetAttribute("businessObjectName"), _Domain = "OleDB" });
        return result;
    }

    // The table and OLE DB domain of a base entity; its Columns are by base entity property name.
    public static BusinessEntityStore BaseEntityStore(SilverSolution solution, string baseEntityName)
    {
        // Unlike Create, a missing base entity throws InvalidOperationException instead of
        // producing null.
        XmlElement baseEntity = Node(solution.ConfigurationManager.ConfigurationFile.DocumentElement, "BaseEntities/BaseEntity", baseEntityName) ??
            throw new InvalidOperationException($"The solution has no base entity {baseEntityName}.");
        XmlElement oleDb = (XmlElement)baseEntity.SelectSingleNode("Domain/OleDB");
        // Only the OLE DB domain is read. Without a Domain/OleDB element, domain is null, and the
        // lookup below throws unless a configured domain has a null identifier.
        string domain = oleDb?.GetAttribute("oleDBIdentifier");
        // The encrypted connection string comes from the solution's OLE DB domains, matched by
        // exact identifier.
        string encrypted = solution.Configuration.Domains.OleDB.Find(d => d.Identifier == domain)?.ConnectionString ??
            throw new InvalidOperationException($"The solution has no OLE DB domain {domain} for {baseEntityName}.");
        // An empty or absent dataTableName falls back to the base entity's businessObjectName as
        // the table.
        string table = oleDb.GetAttribute("dataTableName");
        // The decryption key is generated from the solution's configuration ID, and Create copies
        // the decrypted string into the controller's store.
        BusinessEntityStore store = new()
        {
            ConnectionString = new Decryptor(SecurityUtils.GenerateKey(solution.Configuration.ID, 1)).Decrypt(encrypted),
            Table = string.IsNullOrEmpty(table) ? baseEntity.GetAttribute("businessObjectName") : table
        };
        foreach (XmlElement property in baseEntity.SelectNodes("Properties/Property").OfType<XmlElement>())
        {
            // A property maps to its dataColumnName, or to its own name when that is empty or
            // absent. For example, ID with no OleDB column gives Columns["ID"] = "ID".
            string column = Attribute(property, "Domain/OleDB/@dataColumnName");
            store.Columns[property.GetAttribute("baseEntityPropertyName")] = string.IsNullOrEmpty(column) ? property.GetAttribute("baseEntityPropertyName") : column;
        }

        return store;
    }

    // A business entity property from its <Property> element and the base entity's <Property> it is built on.
    private static BusinessEntityProperty Property(XmlElement property, XmlElement baseProperty, string baseEntityName)
    {
        // Source is optional; without it the Source mapping stays null, while the other groups are
        // always created.
        XmlElement source = (XmlElement)property.SelectSingleNode("Source");
        // A non-empty dataType on the business property overrides the base one. For example, none
        // on the business property and int on the base gives DataType int.
        string dataType = property.GetAttribute("dataType");
        // Boolean flags are true only for the exact text "true", so "True" or "1" read as false.
        // PrimaryKey comes from the base property alone. BooleanDefaultValue parses
        // case-insensitively and falls back to the enum's default. MaxWidth, MaxHeight and Quality
        // become 0 when missing or not integers.
        return new BusinessEntityProperty
        {
            Name = property.GetAttribute("name"),
            PrimaryKey = baseProperty.GetAttribute("primaryKey") == "true",
            Mapping = new BusinessEntityPropertyMapping
            {
                PropertyName = property.GetAttribute("name"),
                DataType = string.IsNullOrEmpty(dataType) ? baseProperty.GetAttribute("dataType") : dataType,
                HideFromUI = property.GetAttribute("hideFromUI") == "true",
                HideFromUIMethod = Method(property, "HideFromUiMethod"),
                Search = new BusinessEntityPropertySearch
                {
                    SearchField = Attribute(property, "Search/@searchField") == "true",
                    SearchFieldMethod = Method(property, "Search/SearchFieldMethod"),
                    BooleanDefaultValue = Enum.TryParse(Attribute(property, "Search/@booleanDefaultValue"), true,
                        out SearchPropertyBooleanDefaultValue booleanDefault) ? booleanDefault : default,
                    DefaultSearchValue = Attribute(property, "Search/@defaultSearchValue"),
                    DefaultSearchOperator = Attribute(property, "Search/@defaultSearchOperator"),
                    DefaultSearchRangeEndValue = Attribute(property, "Search/@defaultSearchRangeEndValue")
                },
                Input = new BusinessEntityPropertyInput
                {
                    ReadOnly = Attribute(property, "Input/@readOnly") == "true",
                    ReadOnlyMethod = Method(property, "Input/ReadOnlyMethod"),
                    IsCurrency = Attribute(property, "Input/@isCurrency") == "true"
                },
                Label = new BusinessEntityPropertyLabel
                {
                    LabelText = Attribute(property, "Label/@labelText"),
                    HeaderText = Attribute(property, "Label/@headerText"),
                    Icon = Attribute(property, "Label/@icon"),
                    NavigationUrl = Attribute(property, "Label/@navigationUrl"),
                    AlwaysShowHeader = Attribute(property, "Label/@alwaysShowHeader") == "true",
                    AlwaysShowHeaderMethod = Method(property, "Label/AlwaysShowHeaderMethod")
                },
                Source = source == null ? null : new BusinessEntityPropertySource
                {
                    IdentifierType = source.GetAttribute("identifierType"),
                    DynamicIdentifier = source.GetAttribute("dynamicIdentifier"),
                    DefaultValueType = source.GetAttribute("defaultValueType"),
                    DefaultValue = source.GetAttribute("defaultValue"),
                    DefaultOnLoad = source.GetAttribute("defaultOnLoad") == "true",
                    OnAddNew = source.GetAttribute("onAddNew") == "true",
                    OnUpdate = source.GetAttribute("onUpdate") == "true",
                    IdentifierMethod = Method(source, "IdentifierMethod"),
                    DefaultValueMethod = Method(source, "DefaultValueMethod")
                }
            },
            Base = new BaseEntityProperty
            {
                Mapping = new BaseEntityPropertyMapping
                {
                    BaseEntityName = baseEntityName,
                    BaseEntityPropertyName = baseProperty.GetAttribute("baseEntityPropertyName"),
                    DataType = baseProperty.GetAttribute("dataType"),
                    TreatAsBoolean = baseProperty.GetAttribute("treatAsBoolean") == "true",
                    DataStorage = baseProperty.GetAttribute("dataStorage"),
                    InputControl = new BaseEntityPropertyInputControl
                    {
                        ControlType = Attribute(baseProperty, "InputControl/@controlType"),
                        ReadOnly = Attribute(baseProperty, "InputControl/@readOnly") == "true",
                        MaxWidth = int.TryParse(Attribute(baseProperty, "InputControl/@maxWidth"), out int width) ? width : 0,
                        MaxHeight = int.TryParse(Attribute(baseProperty, "InputControl/@maxHeight"), out int height) ? height : 0,
                        Quality = int.TryParse(Attribute(baseProperty, "InputControl/@quality"), out int quality) ? quality : 0
                    }
                }
            }
        };
    }

    /// <summary>
    /// Reads a &lt;Where&gt; element into a ConstraintsEditModel; it is built once and shared by
    /// every Create call.
    /// </summary>
    private static readonly XmlSerializer WhereSerializer = new(typeof(ConstraintsEditModel), new XmlRootAttribute("Where"));

    /// <summary>
    /// Holds one serializer per element name, since each method element has its own root name, for
    /// example CreateMethod or IdentifierMethod. GetOrAdd may run the factory more than once during
    /// a race, but only one result is stored.
    /// </summary>
    private static readonly ConcurrentDictionary<string, XmlSerializer> MethodSerializers = new();

    // The method caller of a child element (as the editor writes a MethodCallerAction); null when there is none.
    private static MethodCallerAction Method(XmlNode node, string path)
    {
        // path is relative to node, for example Security/CreateMethod under the <BusinessEntity>
        // element.
        XmlNode method = node.SelectSingleNode(path);
        // The element's own name becomes the serializer's root, so any method element deserializes
        // into the same MethodCallerAction type.
        return method == null ? null : (MethodCallerAction)MethodSerializers
            .GetOrAdd(method.Name, name => new XmlSerializer(typeof(MethodCallerAction), new XmlRootAttribute(name)))
            .Deserialize(new XmlNodeReader(method));
    }

    /// <summary>
    /// Returns the first element whose name attribute equals name, or null. A null name always
    /// gives null, because GetAttribute returns an empty string for a missing attribute.
    /// </summary>
    private static XmlElement Node(XmlElement root, string path, string name) =>
        root.SelectNodes(path).OfType<XmlElement>().FirstOrDefault(x => x.GetAttribute("name") == name);

    private static string Attribute(XmlNode node, string path) => node?.SelectSingleNode(path)?.Value;
}
