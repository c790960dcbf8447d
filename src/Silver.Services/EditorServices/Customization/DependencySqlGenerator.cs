/*
 * Builds SQL Server scripts that recreate the tables and views behind a component's dependency
 * tree. GenerateDependencyScripts first walks the tree for business object names, then opens one
 * OLE DB connection and asks sp_help what kind of object each name is. A table is scripted from
 * its columns, identity, primary key and optionally its rows; a view is scripted from its stored
 * definition. Each call replaces DependencyScripts, numbering the scripts by Order in the order
 * the tree was walked. Names that are missing or of another kind produce no script.
 */
using System.Data;
using System.Data.OleDb;
using System.Globalization;
using System.Text;
using Silver.Models.EditModel;

namespace Silver.Services.EditorServices.Customization;

// Writes the T-SQL that recreates the tables and views a dependency tree needs (its business objects), and
// optionally INSERT statements for their rows. The schema is read from the database through OLE DB.
public class DependencySqlGenerator
{
    /// <summary>
    /// Kind names returned by GetObjectType and stored as ScriptType; they are not the texts
    /// sp_help reports.
    /// </summary>
    private const string UserTable = "USER_TABLE";
    private const string View = "VIEW";

    private readonly string connectionString;

    public DependencySqlGenerator(string connectionString)
    {
        this.connectionString = connectionString;
    }

    /// <summary>
    /// Read after GenerateDependencyScripts; holds only the latest call's scripts.
    /// </summary>
    public List<DependencyScript> DependencyScripts { get; private set; } = new();

    public void GenerateDependencyScripts(SilverDependencyEditModel dependencies, bool includeData)
    {
        // Replaced first, so a tree without business objects leaves an empty list rather than the
        // previous call's scripts.
        DependencyScripts = new List<DependencyScript>();
        List<string> objectNames = new();
        // The visited set compares nodes by reference, so a node shared between branches, or a
        // cycle, is walked only once.
        CollectBusinessObjects(dependencies, objectNames, new HashSet<SilverDependencyEditModel>(ReferenceEqualityComparer.Instance));
        if (objectNames.Count == 0)
        {
            return;
        }

        using OleDbConnection connection = new(connectionString);
        connection.Open();
        foreach (string objectName in objectNames)
        {
            string type = GetObjectType(connection, objectName);
            DependencyScript script = type switch
            {
                UserTable => ScriptTable(connection, objectName, includeData),
                View => ScriptView(connection, objectName),
                _ => null
            };
            if (script != null)
            {
                // Order counts only the scripts kept: for names A, B, C where B is not scripted, A
                // gets 0 and C gets 1.
                script.Order = DependencyScripts.Count;
                DependencyScripts.Add(script);
            }
        }
    }

    // A business object maps one table or view; the tree is walked depth first, each name once.
    private static void CollectBusinessObjects(SilverDependencyEditModel node, List<string> names, HashSet<SilverDependencyEditModel> visited)
    {
        // Add returns false for a node already seen.
        if (node == null || !visited.Add(node))
        {
            return;
        }
        // Names are compared ignoring case, so "Customer" and "customer" give one script under the
        // spelling met first.
        if (node.Model is BusinessObjectEditModel businessObject && !string.IsNullOrWhiteSpace(businessObject.Name) &&
            !names.Contains(businessObject.Name, StringComparer.OrdinalIgnoreCase))
        {
            names.Add(businessObject.Name);
        }
        foreach (SilverDependencyEditModel child in node.Dependencies)
        {
            CollectBusinessObjects(child, names, visited);
        }
    }

    // sp_help names the kind of an object ("user table", "view"); anything else (or a missing object) is not scripted.
    private static string GetObjectType(OleDbConnection connection, string objectName)
    {
        using OleDbCommand command = new("sp_help", connection);
        command.CommandType = CommandType.StoredProcedure;
        command.Parameters.AddWithValue("@objname", objectName);
        DataTable table = new();
        try
        {
            using OleDbDataAdapter adapter = new(command);
            // A database error here makes the object count as not scripted instead of ending the
            // whole run.
            adapter.Fill(table);
        }
        catch (Exception ex) when (ex is System.Data.Common.DbException or InvalidOperationException)
        {
            return null;
        }
        if (table.Rows.Count == 0 || !table.Columns.Contains("Type"))
        {
            return null;
        }
        // Fill keeps the first result set, whose first row names the object's kind; padding and
        // case are removed before matching.
        string kind = table.Rows[0]["Type"]?.ToString()?.Trim().ToLowerInvariant();
        return kind switch
        {
            "user table" => UserTable,
            "view" => View,
            _ => null
        };
    }

    private static DependencyScript ScriptTable(OleDbConnection connection, string tableName, bool includeData)
    {
        // The left joins leave SEED_VALUE NULL for a column without identity.
        DataTable columns = Query(connection, @"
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
    C.TABLE_NAME = ?
ORDER BY C.ORDINAL_POSITION;", tableName);
        // No column rows means there is no such table to script.
        if (columns.Rows.Count == 0)
        {
            return null;
        }

        // Only constraints whose name starts with PK are treated as the primary key; key columns
        // come in their key order.
        DataTable keys = Query(connection, @"
SELECT CONSTRAINT_NAME, COLUMN_NAME, ORDINAL_POSITION
FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE
WHERE TABLE_NAME = ? AND CONSTRAINT_NAME LIKE 'PK%'
ORDER BY ORDINAL_POSITION;", tableName);

        // The first column row's schema qualifies the name, with dbo when it is not a string.
        string schema = columns.Rows[0]["TABLE_SCHEMA"] as string ?? "dbo";
        string qualifiedName = Quote(schema) + "." + Quote(tableName);
        List<string> definitions = new();
        bool hasIdentity = false;
        foreach (DataRow column in columns.Rows)
        {
            string definition = Quote((string)column["COLUMN_NAME"]) + " " + ColumnType(column);
            if (column["SEED_VALUE"] != DBNull.Value)
            {
                hasIdentity = true;
                // Seed 1 and increment 1 give IDENTITY(1,1); invariant culture keeps decimal seeds
                // free of local separators.
                definition += $" IDENTITY({Convert.ToString(column["SEED_VALUE"], CultureInfo.InvariantCulture)},{Convert.ToString(column["INCREMENT_VALUE"], CultureInfo.InvariantCulture)})";
            }
            definition += string.Equals(column["IS_NULLABLE"] as string, "YES", StringComparison.OrdinalIgnoreCase) ? " NULL" : " NOT NULL";
            // COLUMN_DEFAULT is the default's expression text as stored, so it is appended
            // unchanged.
            if (column["COLUMN_DEFAULT"] is string columnDefault && columnDefault.Length > 0)
            {
                definition += " DEFAULT " + columnDefault;
            }
            definitions.Add(definition);
        }
        if (keys.Rows.Count > 0)
        {
            string keyColumns = string.Join(", ", keys.Rows.Cast<DataRow>().Select(row => Quote((string)row["COLUMN_NAME"])));
            // The first key row's constraint name is used for all listed key columns.
            definitions.Add($"CONSTRAINT {Quote((string)keys.Rows[0]["CONSTRAINT_NAME"])} PRIMARY KEY ({keyColumns})");
        }

        StringBuilder script = new();
        // The guard skips creation when the table already exists; quotes in the name are doubled
        // for the N'' literal.
        script.AppendLine($"IF OBJECT_ID(N'{qualifiedName.Replace("'", "''")}', N'U') IS NULL");
        script.AppendLine($"CREATE TABLE {qualifiedName} (");
        script.AppendLine("    " + string.Join("," + Environment.NewLine + "    ", definitions));
        script.AppendLine(");");
        // GO ends the batch, as SQL Server tools split scripts on it.
        script.Append("GO");

        // DataScript is empty when includeData is false.
        return new DependencyScript
        {
            Name = tableName,
            ScriptType = UserTable,
            Script = script.ToString(),
            DataScript = includeData ? ScriptData(connection, tableName, qualifiedName, hasIdentity) : string.Empty
        };
    }

    private static string ScriptData(OleDbConnection connection, string tableName, string qualifiedName, bool hasIdentity)
    {
        // The result's columns give the INSERT column list.
        DataTable rows = Query(connection, "SELECT * FROM " + qualifiedName + ";");
        if (rows.Rows.Count == 0)
        {
            return string.Empty;
        }

        string columnList = string.Join(", ", rows.Columns.Cast<DataColumn>().Select(column => Quote(column.ColumnName)));
        StringBuilder script = new();
        // IDENTITY_INSERT lets the inserts keep the stored identity values; it is switched off
        // again after the last row.
        if (hasIdentity)
        {
            script.AppendLine($"SET IDENTITY_INSERT {qualifiedName} ON;");
        }
        foreach (DataRow row in rows.Rows)
        {
            // Values pass through Literal in column order, matching columnList.
            string values = string.Join(", ", row.ItemArray.Select(Literal));
            script.AppendLine($"INSERT INTO {qualifiedName} ({columnList}) VALUES ({values});");
        }
        if (hasIdentity)
        {
            script.AppendLine($"SET IDENTITY_INSERT {qualifiedName} OFF;");
        }
        script.Append("GO");
        return script.ToString();
    }

    private static DependencyScript ScriptView(OleDbConnection connection, string viewName)
    {
        DataTable definition = Query(connection, "SELECT OBJECT_DEFINITION(OBJECT_ID(?)) AS DEFINITION;", viewName);
        // A NULL or blank definition, as for an unknown name, yields no script.
        if (definition.Rows.Count == 0 || definition.Rows[0]["DEFINITION"] is not string text || text.Trim().Length == 0)
        {
            return null;
        }

        // Unlike a table, a view is dropped and recreated from its definition text.
        return new DependencyScript
        {
            Name = viewName,
            ScriptType = View,
            Script = $"IF OBJECT_ID(N'{viewName.Replace("'", "''")}', N'V') IS NOT NULL{Environment.NewLine}    DROP VIEW {Quote(viewName)};{Environment.NewLine}GO{Environment.NewLine}{text.Trim()}{Environment.NewLine}GO",
            DataScript = string.Empty
        };
    }

    private static DataTable Query(OleDbConnection connection, string sql, params object[] parameters)
    {
        using OleDbCommand command = new(sql, connection);
        for (int i = 0; i < parameters.Length; i++)
        {
            // OLE DB binds ? markers by position, so the names only need to be distinct and the
            // parameters must follow the order of the markers.
            command.Parameters.AddWithValue("@p" + i, parameters[i]);
        }
        DataTable table = new();
        using OleDbDataAdapter adapter = new(command);
        adapter.Fill(table);
        return table;
    }

    // The column's type as T-SQL declares it, with length, precision and scale where the type takes them.
    private static string ColumnType(DataRow column)
    {
        string type = ((string)column["DATA_TYPE"]).ToLowerInvariant();
        switch (type)
        {
            case "char" or "varchar" or "nchar" or "nvarchar" or "binary" or "varbinary":
                // A NULL or -1 length becomes max: nvarchar with length 50 gives nvarchar(50),
                // with -1 nvarchar(max).
                int length = column["CHARACTER_MAXIMUM_LENGTH"] == DBNull.Value ? -1 : Convert.ToInt32(column["CHARACTER_MAXIMUM_LENGTH"]);
                return $"{type}({(length < 0 ? "max" : length.ToString(CultureInfo.InvariantCulture))})";
            case "decimal" or "numeric":
                if (column["NUMERIC_PRECISION"] == DBNull.Value)
                {
                    return type;
                }
                // Precision 18 with scale 2 gives decimal(18,2); a missing scale counts as 0.
                int scale = column["NUMERIC_SCALE"] == DBNull.Value ? 0 : Convert.ToInt32(column["NUMERIC_SCALE"]);
                return $"{type}({Convert.ToInt32(column["NUMERIC_PRECISION"])},{scale})";
            case "datetime2" or "datetimeoffset" or "time":
                // A datetime2 with precision 7 gives datetime2(7).
                return column["DATETIME_PRECISION"] == DBNull.Value ? type : $"{type}({Convert.ToInt32(column["DATETIME_PRECISION"])})";
            default:
                return type;
        }
    }

    /// <summary>
    /// Turns a value read back into a T-SQL literal: O'Brien becomes N'O''Brien', true becomes 1,
    /// bytes become 0x hex, and numbers use invariant culture so 1.5 never becomes 1,5.
    /// </summary>
    private static string Literal(object value) => value switch
    {
        null or DBNull => "NULL",
        string text => "N'" + text.Replace("'", "''") + "'",
        bool flag => flag ? "1" : "0",
        Guid guid => "'" + guid.ToString("D") + "'",
        DateTime date => "'" + date.ToString("yyyy-MM-ddTHH:mm:ss.fff", CultureInfo.InvariantCulture) + "'",
        DateTimeOffset date => "'" + date.ToString("yyyy-MM-ddTHH:mm:ss.fffzzz", CultureInfo.InvariantCulture) + "'",
        TimeSpan time => "'" + time.ToString("c", CultureInfo.InvariantCulture) + "'",
        byte[] bytes => bytes.Length == 0 ? "0x" : "0x" + Convert.ToHexString(bytes),
        IFormattable number => number.ToString(null, CultureInfo.InvariantCulture),
        _ => "N'" + value.ToString()!.Replace("'", "''") + "'"
    };

    /// <summary>
    /// Brackets a name with any ] doubled, so a]b becomes [a]]b].
    /// </summary>
    private static string Quote(string name) => "[" + name.Replace("]", "]]") + "]";
}
