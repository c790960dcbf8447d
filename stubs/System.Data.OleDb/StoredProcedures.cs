// Stand-in for the SQL Server system procedures the code calls through OLE DB (sp_help), answered from the SQLite schema.
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

internal static class StoredProcedures
{
    // Returns the SQL that answers the procedure; its parameters stay bound by position.
    public static string Translate(OleDbConnection connection, string procedure, OleDbParameterCollection parameters)
    {
        var name = procedure.Trim();
        var dot = name.LastIndexOf('.');
        name = (dot >= 0 ? name[(dot + 1)..] : name).Trim('[', ']');
        if (!string.Equals(name, "sp_help", StringComparison.OrdinalIgnoreCase))
            throw new NotSupportedException($"Stored procedure '{procedure}': SQLite has no stored procedures; the stand-in answers sp_help only.");

        const string kind = "CASE type WHEN 'table' THEN 'user table' WHEN 'view' THEN 'view' ELSE type END";
        var objectName = parameters.Count == 0 ? null : parameters.Contains("@objname") ? parameters["@objname"].Value : parameters[0].Value;
        if (objectName is null or DBNull)
            return $"SELECT name AS Name, 'dbo' AS Owner, {kind} AS Object_type FROM main.sqlite_master WHERE name NOT LIKE 'sqlite\\_%' ESCAPE '\\' ORDER BY name";

        var text = objectName.ToString()!.Trim();
        dot = text.LastIndexOf('.');
        text = (dot >= 0 ? text[(dot + 1)..] : text).Trim('[', ']', '"');
        using (var check = connection.Inner.CreateCommand())
        {
            check.CommandText = "SELECT COUNT(*) FROM main.sqlite_master WHERE name = $n COLLATE NOCASE";
            check.Parameters.AddWithValue("$n", text);
            check.Transaction = connection.CurrentTransaction;
            if (Convert.ToInt64(check.ExecuteScalar()) == 0)
                throw new InvalidOperationException($"The object '{objectName}' does not exist in database '{connection.Database}' or is invalid for this operation.");
        }
        var literal = "'" + text.Replace("'", "''") + "'";
        // Real sp_help gives the object's creation time and further result sets for an object
        // (columns, identity, indexes, constraints). This gives one row, and Created_datetime is
        // always NULL.
        return $"SELECT name AS Name, 'dbo' AS Owner, {kind} AS Type, NULL AS Created_datetime FROM main.sqlite_master WHERE name = {literal} COLLATE NOCASE";
    }
}
