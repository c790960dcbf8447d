/*
 * Loads, caches and edits base-entity models read from the BaseEntities/BaseEntity elements of a
 * solution's configuration XML. GetBaseEntityList deserializes each element on a thread-pool task
 * while reporting progress. It then sorts the items by name, links each property back to its
 * entity, resolves its database column info and caches the list under the solution ID. The add
 * methods change that cached list in memory only. The string-based CreateBaseEntity instead writes
 * to the configuration through the maintenance service, clears the cache so the next read reloads
 * it, and raises BusinessEntityAffected.
 */
using System.Xml.Serialization;
using System.Xml;
using Silver.Application;
using Silver.Blazor.Editor.Services;
using Silver.Configuration;
using Silver.Core;
using Silver.Models;
using Silver.Models.EditModel;
using Silver.Models.ViewModels;
using System.Collections.Concurrent;
using System.Threading;
using Silver.Security;
using System.Linq;
namespace Silver.Services.EditorServices

{
    public class BaseEntityEditService : IBaseEntityEditService
    {
        /// <summary>
        /// Keyed by solution Configuration.ID; a plain Dictionary whose entries are removed only by
        /// CleanCache.
        /// </summary>
        private Dictionary<string, List<BaseEntityEditModel>> baseEntitiesCache = new Dictionary<string, List<BaseEntityEditModel>>();
        private readonly IConfigurationMaintenance configurationMaintenance;
        private readonly IDataTypeService dataTypeService;

        /// <summary>
        /// Raised at the end of the connection-string overload of CreateBaseEntity, after the cache
        /// is cleared.
        /// </summary>
        public event Action<SilverSolution>? BusinessEntityAffected;

        /// <summary>
        /// Arguments are (total node count, nodes loaded so far); raised from worker tasks, so
        /// calls can arrive concurrently and out of order.
        /// </summary>
        public event Action<int, int>? OnLoadProgress;

        /// <summary>
        /// Assigned only when the maintenance service reports errors; an earlier value stays when a
        /// later call has none.
        /// </summary>
        public Errors? Errors { get; private set; }

        public event Action? OnLoadComplete;

        public BaseEntityEditService(IConfigurationMaintenance configurationMaintenance, IDataTypeService dataTypeService)
        {
            this.configurationMaintenance = configurationMaintenance;
            this.dataTypeService = dataTypeService;
        }

        public XmlNodeList GetBaseEntityNodes(SilverSolution silverSolution)
        {
            return silverSolution.ConfigurationManager.ConfigurationFile.DocumentElement.SelectNodes("BaseEntities/BaseEntity");
        }

        public List<BaseEntityEditModel> GetBaseEntityList(string solutionId)
        {
            // When no solution has this ID, null is passed on to the overload.
            var solution = SilverApplication.Instance.Solutions.FirstOrDefault(x => x.Configuration.ID == solutionId);
            return GetBaseEntityList(solution);
        }

        public List<BaseEntityEditModel>? GetBaseEntityList(SilverSolution silverSolution)
        {
            // A cache hit returns the same list instance that the add methods mutate, so every
            // caller shares it.
            if (baseEntitiesCache.ContainsKey(silverSolution.Configuration.ID)) 
                return baseEntitiesCache[silverSolution.Configuration.ID];
            
            Console.WriteLine("GetBaseEntityList");
            var nodeList = GetBaseEntityNodes(silverSolution).Cast<XmlNode>().ToList();

            var bag = new ConcurrentBag<BaseEntityEditModel>();
            // One serializer instance is shared by all the deserialization tasks below.
            var serializer = new XmlSerializer(typeof(BaseEntityEditModel));
            var loadCount = 0;
            var tasks = new List<Task>();
            foreach (XmlNode node in nodeList)
            {
                tasks.Add(Task.Run(() =>
                {
                    try
                    {
                        using (TextReader reader = new StringReader(node.OuterXml))
                        {
                            // Deserialize each node on its own thread
                            var item = (BaseEntityEditModel)serializer.Deserialize(reader);
                            // The tracker is attached and then reset before the item is published
                            // to the bag.
                            item.AttachTracker(new ChangeTracker(), true);
                            item.ChangeTracker.Reset();
                            bag.Add(item);
                        }

                        // Interlocked keeps the shared counter exact. The value read for the event
                        // may already include other tasks' increments, so with 3 nodes a handler
                        // might see (3,2) twice instead of (3,1),(3,2).
                        Interlocked.Increment(ref loadCount);
                        OnLoadProgress?.Invoke(nodeList.Count, loadCount);
                    }
                    catch (Exception e)
                    {
                        // The rethrow makes Task.WaitAll throw an AggregateException, so nothing
                        // is cached and OnLoadComplete is not raised.
                        Console.WriteLine(e.Message);
                        throw;
                    }

                }));
                
            }

            // Wait for all deserialization tasks to complete
            Task.WaitAll(tasks.ToArray());
            // ConcurrentBag gives no ordering, so sorting by Name makes the list order repeatable.
            var list = bag.OrderBy(x => x.Name).ToList();

            for (int i = 0; i < list.Count; i++)
            {
                var bem = list[i];
                // Back-links and column info are filled in sequentially, only after all tasks have
                // finished.
                for (int j = 0; j < bem.Properties.Property.Count; j++)
                {
                    var prop = bem.Properties.Property[j];
                    prop.BaseEntity = bem;
                    prop.DbColumnInfo = dataTypeService.GetDbDataType(prop, silverSolution);
                }
            }
            // TryAdd keeps any entry already cached under this ID, but this call still returns the
            // list it just built.
            baseEntitiesCache.TryAdd(silverSolution.Configuration.ID, list);
            OnLoadComplete?.Invoke();
            return list;
        }

        public bool IsPromotable(BaseEntityEditModel bse, SilverSolution solution)
        {
            // Promotable means the entity has at least one primary-key property.
            return bse.Properties.Property.Any(x => x.PrimaryKey);
        }

        

        public void CreateBaseEntity(SilverSolution solution, string identifierName, string tableName, string baseEntityName, string connectionString)
        {
            // Get the base entity list from the solution
            var baseEntityList = this.GetBaseEntityList(solution);
            // The incoming connection string is encrypted; the key is derived from the solution ID
            // and the value 1.
            var decryptor = new Decryptor(SecurityUtils.GenerateKey(solution.Configuration.ID, 1));
            // decrypt connection string
            connectionString = decryptor.Decrypt(connectionString);
            // create the base entity from the OLE DB topic
            configurationMaintenance.CreateBaseEntityFromOleDBTopic(solution.ConfigurationManager.ConfigurationFile, "MSSQLSERVER", connectionString, identifierName, tableName, baseEntityName);

            if (configurationMaintenance.Errors.Count > 0)
            {
                this.Errors = configurationMaintenance.Errors;
            }
            // Clearing forces the next GetBaseEntityList to re-read the updated XML, which also
            // discards models added only in memory.
            CleanCache(solution);
            this.BusinessEntityAffected?.Invoke(solution);
        }

        public bool HasBusinessEntity(BaseEntityEditModel beem, SilverSolution solution)
        {
            // False when BusinessEntities is null or empty.
            return beem.BusinessEntities != null && beem.BusinessEntities.Count() > 0;
        }

        public BaseEntityEditModel GetBaseEntity(string solutionId, string baseEntityName)
        {
            var solution = SilverApplication.Instance.Solutions.FirstOrDefault(x => x.Configuration.ID == solutionId);
            return GetBaseEntity(solution, baseEntityName);
        }
        public BaseEntityEditModel GetBaseEntity(SilverSolution silverSolution, string baseEntityName)
        {
            var bem = this.GetBaseEntityList(silverSolution);
            // A name found in the cache returns the cached, shared instance.
            if (bem != null && bem.Any(x => x.Name == baseEntityName))
            {
                return bem.FirstOrDefault(x => x.Name == baseEntityName);
            }
            else
            {
                // The XML Node
                var node = silverSolution.ConfigurationManager.ConfigurationFile.DocumentElement.SelectSingleNode("BaseEntities/BaseEntity[@name='" + baseEntityName + "']");
                // The fallback deserializes straight from the XML. The result is not cached, its
                // tracker is not reset, and its properties get no BaseEntity or DbColumnInfo. If
                // no element matches, node is null and the exception from OuterXml is logged and
                // rethrown.
                var serializer = new XmlSerializer(typeof(BaseEntityEditModel));
                try
                {
                    using (TextReader reader = new StringReader(node.OuterXml))
                    {
                        var item = (BaseEntityEditModel)serializer.Deserialize(reader);
                        item.AttachTracker(new ChangeTracker(), true);

                        return item;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message);
                    throw;
                }
            }
        }

        /// <summary>
        /// Adds only to the cached list; nothing is written to the configuration XML.
        /// </summary>
        public void CreateBaseEntity(SilverSolution solution, BaseEntityEditModel be)
        {
            var baseEntityList = this.GetBaseEntityList(solution);
            baseEntityList.Add(be);
        }

        /// <summary>
        /// Builds an in-memory entity with one required guid primary key named after it, e.g.
        /// "Customer" gets property and column "CustomerId".
        /// </summary>
        public void AddNewBaseEntity(SilverSolution solution, string newBaseEntityName, Domain domain)
        {
            var baseEntityList = this.GetBaseEntityList(solution);
            // create new base entity edit model
            var newBaseEntity = new BaseEntityEditModel
            {
                BusinessObjectName = domain.OleDB.DataTableName,
                Domain = domain,
                Name = newBaseEntityName,
                Version = EditorService.EntityVersion(),
                Properties = new Properties
                {
                    Property = new System.Collections.ObjectModel.ObservableCollection<Property>()
                },
                IsNewBaseEntity = true
            };
            newBaseEntity._Domain = domain.GetDomainType();

            // add id property
            var idProp = newBaseEntityName + "Id";
            var newIdProperty = new Property
            {
                BaseEntity = newBaseEntity,
                BaseEntityPropertyName = idProp,
                DataType = "guid",
                PrimaryKey = true,
                Required = true,
                Label = new Label()
                {
                    LabelText = idProp
                },
                Input = new Input() { },
                Domain = new Domain() { OleDB = new OleDB() { DataColumnName = idProp } }
            };

            // create db column information for new property.
            var currentConnectionString = solution.Configuration.Domains.OleDB.FirstOrDefault(x => x.Identifier == domain.OleDB.OleDBIdentifier);
            // The connection string is found by the domain's OleDBIdentifier; the catalog comes
            // from that string, the table name from the entity name and the schema from its
            // SchemaPrefix.
            var connectionStringModel = SqlBuilder.TryParsConnectionString(currentConnectionString.ConnectionString);
            DbColumnInfo dbColumnInfo = new DbColumnInfo
            {
                TABLE_CATALOG = connectionStringModel.DatabaseName,
                TABLE_NAME = newBaseEntity.Name,
                TABLE_SCHEMA = currentConnectionString.SchemaPrefix,
                DATA_TYPE = SqlBuilder.GetDatabaseDataType(newIdProperty.DataType),
                COLUMN_NAME = newIdProperty.BaseEntityPropertyName,
                IS_NULLABLE = false,
                IsNewColumn = true
            };

            // Assign the DbColumnInfo to the new property
            newIdProperty.DbColumnInfo = dbColumnInfo;

            newBaseEntity.Properties.Property.Add(newIdProperty);
            // Added to the cached list only, marked IsNewBaseEntity with a new column, with no XML
            // written.
            baseEntityList.Add(newBaseEntity);
        }

        /// <summary>
        /// A null index appends the property; otherwise it is inserted at that position.
        /// </summary>
        public void AddNewProperty(SilverSolution solution, BaseEntityEditModel be, string propName, string dataType, int? index = null)
        {
            var newProp = new Property
            {
                BaseEntity = be,
                BaseEntityPropertyName = propName,
                DataType = dataType,
                Label = new Label() { LabelText = propName },
                Input = new Input() { MaxLength = 150 },
            };

            newProp.Domain = new Domain() { OleDB = new OleDB() { DataColumnName = propName } };
            newProp.Domain.OleDB.DataColumnName = propName;
            DbColumnInfo prop = new DbColumnInfo();
            // The table catalog, name and schema are copied from the primary-key property's column
            // info. The entity therefore needs a primary key with DbColumnInfo set, as entities
            // from GetBaseEntityList or AddNewBaseEntity have.
            var primProp = be.Properties.Property.FirstOrDefault(x => x.PrimaryKey);
            prop.TABLE_CATALOG = primProp.DbColumnInfo.TABLE_CATALOG;
            prop.TABLE_NAME = primProp.DbColumnInfo.TABLE_NAME;
            prop.TABLE_SCHEMA = primProp.DbColumnInfo.TABLE_SCHEMA;
            prop.DATA_TYPE = SqlBuilder.GetDatabaseDataType(newProp.DataType);
            prop.COLUMN_NAME = newProp.BaseEntityPropertyName;
            // The column is nullable unless the input is read-only or the property is a primary
            // key.
            prop.IS_NULLABLE = !newProp.Input.ReadOnly && !newProp.PrimaryKey;
            // Matches the Input.MaxLength of 150 set above.
            prop.CHARACTER_MAXIMUM_LENGTH = 150;
            prop.IsNewColumn = true;
            newProp.DbColumnInfo = prop;
            if (index == null)
            {
                be.Properties.Property.Add(newProp);
            }
            else
            {
                be.Properties.Property.Insert(index.Value, newProp);
            }
        }

        public void CleanCache(SilverSolution solution)
        {
            // Only the given solution's entry is dropped; other solutions stay cached.
            if (baseEntitiesCache.ContainsKey(solution.Configuration.ID))
            {
                baseEntitiesCache.Remove(solution.Configuration.ID);
            }
        }
    }
}
