/*
 * Checks whether a property's declared data type matches the type of its backing column in an OLE
 * DB database, and returns that column's metadata, or a synthesized description when the column is
 * absent. Both public methods take the same path: get or build the cache for the solution's
 * configuration ID, find the OLE DB domain by the base entity's identifier, load that table's
 * columns from the database once, then look up the column by table and column name, ignoring case.
 * Each cache holds the decrypted domain list and the column rows gathered so far, is shared across
 * calls, and is guarded by its own lock.
 */
using Silver.Application;
using Silver.Configuration;
using Silver.Models;
using Silver.Models.EditModel;
using Silver.Security;
using Silver.Services;
using System.Collections.Concurrent;
using System.Data;
using System.Data.OleDb;

namespace Silver.Blazor.Editor.Services
{
    public class DataTypeService: IDataTypeService
    {
        /// <summary>
        /// Per-solution state; AvailableDomains is filled once under SyncRoot, and ColumnInfos
        /// grows by whole tables as each is first requested.
        /// </summary>
        private sealed class SolutionCache
        {
            public object SyncRoot { get; } = new object();
            public bool IsInitialized { get; set; }
            public List<OleDBEditModel> AvailableDomains { get; set; } = new();
            public List<DbColumnInfo> ColumnInfos { get; set; } = new();
        }

        /// <summary>
        /// Keyed by the solution configuration ID as a string; entries are only added, never
        /// removed, so each solution's domains are read once for the life of this service instance.
        /// </summary>
        private readonly ConcurrentDictionary<string, SolutionCache> _solutionCaches = new();

        /// <summary>
        /// Returns a message rather than a bool: a reason for missing inputs, an unknown domain or
        /// a missing column, otherwise "Valid type" or an invalid-type text naming both types.
        /// </summary>
        public string DataTypeValidation(Property property, SilverSolution silverSolution)
        {
            // The cache is fetched before the null checks, so a solution without a configuration
            // ID throws even when the property is null.
            var solutionCache = GetInitializedCache(silverSolution);

            if (property == null ||
                property.Domain?.OleDB == null ||
                property.BaseEntity == null ||
                string.IsNullOrWhiteSpace(property.BaseEntity.BusinessObjectName) ||
                string.IsNullOrWhiteSpace(property.BaseEntityPropertyName) ||
                solutionCache.AvailableDomains == null ||
                solutionCache.AvailableDomains.Count == 0)
            {
                return "BaseEntity domain is not OleDB";
            }

            // The domain is matched on the base entity's OLE DB identifier; the property's own
            // domain is only checked for having OLE DB set.
            var domain = solutionCache.AvailableDomains.FirstOrDefault(x =>
                string.Equals(x.Identifier, property.BaseEntity.Domain?.OleDB?.OleDBIdentifier, StringComparison.OrdinalIgnoreCase));
            if (domain == null)
                return "Identifier is not available";

            EnsureTableColumnsLoaded(solutionCache, property.BaseEntity.BusinessObjectName, domain.ConnectionString!);

            // The column name is DataColumnName when set, else BaseEntityPropertyName, and both
            // names compare without case, so a property on table Orders named OrderId matches a
            // row with ORDERS and orderid.
            var dbColumn = solutionCache.ColumnInfos.FirstOrDefault(x =>
                string.Equals(x.TABLE_NAME, property.BaseEntity.BusinessObjectName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.COLUMN_NAME, property.Domain.OleDB.DataColumnName ?? property.BaseEntityPropertyName, StringComparison.OrdinalIgnoreCase));
            if (dbColumn == null)
                return "Data table info is not available";

            // TypeCheck lowercases both sides, so a DataType of "Int" against a column type of
            // "INT" is valid.
            return TypeCheck(property, dbColumn.DATA_TYPE)
                ? "Valid type"
                : $"Invalid Type, property {property.BaseEntityPropertyName} type: \"{property.DataType}\" doesn't match the initial type: \"{dbColumn.DATA_TYPE}\"";
        }

        /// <summary>
        /// On missing inputs or an unknown domain this returns an empty DbColumnInfo instead of a
        /// message.
        /// </summary>
        public DbColumnInfo GetDbDataType(Property property, SilverSolution silverSolution)
        {
            var solutionCache = GetInitializedCache(silverSolution);

            if (property == null ||
                property.Domain?.OleDB == null ||
                property.BaseEntity == null ||
                string.IsNullOrWhiteSpace(property.BaseEntity.BusinessObjectName) ||
                string.IsNullOrWhiteSpace(property.BaseEntityPropertyName) ||
                solutionCache.AvailableDomains == null ||
                solutionCache.AvailableDomains.Count == 0)
            {
                return new DbColumnInfo();
            }

            var domain = solutionCache.AvailableDomains.FirstOrDefault(x =>
                string.Equals(x.Identifier, property.BaseEntity.Domain?.OleDB?.OleDBIdentifier, StringComparison.OrdinalIgnoreCase));
            if (domain == null)
                return new DbColumnInfo();

            EnsureTableColumnsLoaded(solutionCache, property.BaseEntity.BusinessObjectName, domain.ConnectionString!);

            var dbColumn = solutionCache.ColumnInfos.FirstOrDefault(x =>
                string.Equals(x.TABLE_NAME, property.BaseEntity.BusinessObjectName, StringComparison.OrdinalIgnoreCase) &&
                string.Equals(x.COLUMN_NAME, property.Domain.OleDB.DataColumnName ?? property.BaseEntityPropertyName, StringComparison.OrdinalIgnoreCase));
            if (dbColumn != null)
            {
                return dbColumn;
            }

            // When the table has no such column, it is described as a new one: the database name
            // comes from the connection string, the database type is mapped from DataType, and
            // nullability is the inverse of Required, so a required property yields IS_NULLABLE
            // false.
            var connectionStringModel = SqlBuilder.TryParsConnectionString(domain.ConnectionString!);
            return new DbColumnInfo()
            {
                TABLE_CATALOG = connectionStringModel.DatabaseName,
                TABLE_NAME = property.BaseEntity.BusinessObjectName,
                DATA_TYPE = SqlBuilder.GetDatabaseDataType(property.DataType),
                COLUMN_NAME = property.BaseEntityPropertyName,
                IS_NULLABLE = !property.Required,
                IsNewColumn = true
            };
        }

        /// <summary>
        /// Throws InvalidOperationException when the solution, its configuration or its ID is
        /// missing; otherwise returns the cache for that ID, loading its domains on first use.
        /// </summary>
        private SolutionCache GetInitializedCache(SilverSolution silverSolution)
        {
            var solutionKey = silverSolution?.Configuration?.ID?.ToString();
            if (string.IsNullOrWhiteSpace(solutionKey))
            {
                throw new InvalidOperationException("SilverSolution.Configuration.ID is required.");
            }

            var solutionCache = _solutionCaches.GetOrAdd(solutionKey, _ => new SolutionCache());
            if (solutionCache.IsInitialized)
            {
                return solutionCache;
            }

            lock (solutionCache.SyncRoot)
            {
                // Checked again inside the lock so that threads racing on first use read and
                // decrypt the domain list only once.
                if (!solutionCache.IsInitialized)
                {
                    solutionCache.AvailableDomains = GetOleDbDomainList(silverSolution);
                    solutionCache.ColumnInfos = new List<DbColumnInfo>();
                    solutionCache.IsInitialized = true;
                }
            }

            return solutionCache;
        }

        /// <summary>
        /// Within a cache, the table name alone decides whether columns are already held, whichever
        /// connection string is passed.
        /// </summary>
        private void EnsureTableColumnsLoaded(SolutionCache cache, string tableName, string connectionString)
        {
            if (cache.ColumnInfos.Any(x => string.Equals(x.TABLE_NAME, tableName, StringComparison.OrdinalIgnoreCase)))
                return;

            lock (cache.SyncRoot)
            {
                if (cache.ColumnInfos.Any(x => string.Equals(x.TABLE_NAME, tableName, StringComparison.OrdinalIgnoreCase)))
                    return;

                // If the query returns no rows, nothing is added, and the next call for this table
                // queries the database again.
                var tableColumns = GetOledbDatabaseTableColumns(tableName, connectionString);
                // A new list, so that a reader outside the lock never sees one being filled.
                cache.ColumnInfos = cache.ColumnInfos.Concat(tableColumns).ToList();
            }
        }

        #region private methods
        /// <summary>
        /// Reads every column of the named table from INFORMATION_SCHEMA.COLUMNS, with identity
        /// seed and increment joined in from sys.identity_columns, and builds one DbColumnInfo per
        /// row together with the key-column set.
        /// </summary>
        private static List<DbColumnInfo> GetOledbDatabaseTableColumns(string tableName, string connectionString)
        {
            var dbColumnInfo = new List<DbColumnInfo>();
            try
            {
                var keyDataTable = GetKeyColumnsTable(connectionString);
                using (var connection = new OleDbConnection(connectionString))
                {
                    // The connection is not opened here; OleDbDataAdapter.Fill opens a closed
                    // connection and closes it again afterwards.
                    var command = new OleDbCommand(@"
SELECT 
    C.*,
    IC.SEED_VALUE,
    IC.INCREMENT_VALUE
FROM 
    INFORMATION_SCHEMA.COLUMNS C
LEFT JOIN 
    sys.columns SC ON C.COLUMN_NAME = SC.name AND SC.object_id = OBJECT_ID(C.TABLE_NAME)
LEFT JOIN 
    sys.identity_columns IC ON SC.object_id = IC.object_id AND SC.column_id = IC.column_id
WHERE 
    C.TABLE_NAME = ?;", connection);
                    // OLE DB binds parameters by position to the ? placeholder, so this
                    // parameter's name plays no part in the binding.
                    command.Parameters.Add("@tableName", tableName);

                    DataSet dataSet = new DataSet();
                    using (OleDbDataAdapter adapter = new OleDbDataAdapter(command))
                    {
                        adapter.Fill(dataSet, "TableColumns");
                    }

                    if(dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
                    {
                        foreach (DataRow row in dataSet.Tables[0].Rows)
                        {
                            dbColumnInfo.Add(new DbColumnInfo(row, keyDataTable));
                        }
                    }                    
                }
            }
            catch (Exception ex)
            {
                // The message is written to the console and the exception is rethrown unchanged,
                // so callers of both public methods still see the failure.
                Console.WriteLine(ex.Message);
                throw;
            }
            return dbColumnInfo;
        }

        /// <summary>
        /// Copies each configured OLE DB domain into an edit model and decrypts its connection
        /// string with a key derived from the solution ID; with no OLE DB domains configured, the
        /// list is empty.
        /// </summary>
        private static List<OleDBEditModel> GetOleDbDomainList(SilverSolution silverSolution)
        {
            var availableDomains = new List<OleDBEditModel>();
            if (silverSolution.Configuration!.Domains.OleDB != null)
            {
                foreach (SilverSolutionDomainOleDB oleDB in silverSolution.Configuration.Domains.OleDB)
                {
                    var domain = new OleDBEditModel
                    {
                        Identifier = oleDB.Identifier,
                        ConnectionStringEncrypted = oleDB.ConnectionString,
                        MSSQLSERVER = oleDB.OleDBType,
                        Registered = oleDB.Registered
                    };

                    IDecryptor decryptor = new Decryptor(SecurityUtils.GenerateKey(silverSolution.Configuration.ID, 1));
                    domain.ConnectionString = decryptor.Decrypt(domain.ConnectionStringEncrypted);
                    availableDomains.Add(domain);
                }
            }
            return availableDomains;
        }

        /// <summary>
        /// Loads all rows of INFORMATION_SCHEMA.KEY_COLUMN_USAGE for the whole database, not just
        /// one table, and each DbColumnInfo constructor receives this same set.
        /// </summary>
        private static DataSet GetKeyColumnsTable(string conString)
        {
            using (var connection = new OleDbConnection(conString))
            {
                DataSet dataSet = new DataSet();
                OleDbCommand command = new OleDbCommand("SELECT * FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE", connection);
                connection.Open();
                using (OleDbDataAdapter adapter = new OleDbDataAdapter(command))
                {
                    adapter.Fill(dataSet, "keyTables");
                }
                connection.Close();
                return dataSet;
            }
        }

        /// <summary>
        /// Accepts only the property types listed for each lowercased column type; an unlisted or
        /// null column type is rejected. For example, int accepts int, and boolean only when
        /// TreatAsBoolean is set.
        /// </summary>
        private static bool TypeCheck(Property property, string columnType)
        {
            var propertyType = property?.DataType?.ToLowerInvariant();
            var dbType = columnType?.ToLowerInvariant();

            switch (dbType)
            {
                case "ntext":
                    return propertyType == "string";
                case "varbinary":
                    return propertyType == "blob" || propertyType == "oledbimage";
                case "nvarchar" or "varchar":
                    return propertyType == "string" || propertyType == "datetime" || propertyType == "float" || propertyType == "boolean" || propertyType == "int" || propertyType == "guid" || propertyType == "time" || propertyType == "date";
                case "uniqueidentifier":
                    return propertyType == "guid";
                case "int":
                    if (propertyType == "int") return true;
                    if (propertyType == "boolean" && property!.TreatAsBoolean) return true;
                    return false;
                case "float":
                case "decimal":
                    if (propertyType == "float") return true;
                    if ((propertyType == "boolean" || propertyType == "bool") && property!.TreatAsBoolean) return true;
                    return false;
                case "char":
                    // For char, a float property matches only with an Input whose MaxLength is 0,
                    // and an int property only with MaxLength 1; a property with no Input fails
                    // both.
                    if (propertyType == "float") return property!.Input != null && property.Input.MaxLength == 0;
                    if (propertyType == "int") return property!.Input != null && property.Input.MaxLength == 1;
                    return propertyType == "string";
                case "date":
                    return propertyType == "date";
                case "time":
                    return propertyType == "time";
                case "datetime":
                    return propertyType == "datetime" || propertyType == "time";
                case "tinyint": /// for mssql
                    return propertyType == "boolean" || propertyType == "bool";
            }

            return false;
        }
        #endregion
    }
}
