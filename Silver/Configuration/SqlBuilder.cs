/*
 * Maps Silver data type names to SQL Server column types, and pulls the database name out of a
 * connection string using the framework's generic connection-string parser.
 */
using System.Data.Common;

namespace Silver.Configuration;

public static class SqlBuilder
{
    // The SQL Server column type for a Silver data type.
    public static string GetDatabaseDataType(string dataType) => dataType?.ToLowerInvariant() switch
    {
        "guid" => "uniqueidentifier",
        "int" => "int",
        "float" or "double" => "float",
        "decimal" => "decimal",
        "boolean" or "bool" => "tinyint",
        "datetime" => "datetime",
        "date" => "date",
        "time" => "time",
        "blob" or "oledbimage" => "varbinary",
        _ => "nvarchar"
    };

    // Reads the parts of a connection string; an unreadable one gives an empty model.
    public static ConnectionStringModel TryParsConnectionString(string connectionString)
    {
        var model = new ConnectionStringModel();
        var builder = new DbConnectionStringBuilder();
        try
        {
            // Setting the string parses it; malformed text throws ArgumentException, and the
            // caller then gets a model whose DatabaseName is null.
            builder.ConnectionString = connectionString;
        }
        catch (ArgumentException)
        {
            return model;
        }

        // "Initial Catalog" is tried first and "Database" second, e.g. "Server=x;Database=Sales"
        // gives "Sales"; neither key gives null.
        model.DatabaseName = Get(builder, "Initial Catalog") ?? Get(builder, "Database");
        return model;
    }

    private static string Get(DbConnectionStringBuilder builder, string key)
        => builder.TryGetValue(key, out var value) ? value?.ToString() : null;
}

public class ConnectionStringModel
{
    public string DatabaseName { get; set; }
}
