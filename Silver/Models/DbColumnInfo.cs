/*
 * Builds a column description from one schema row, reading every field through Text. Text yields
 * null when the row lacks the column or holds DBNull, so a partial schema row never throws. Two
 * flags come from other data: IsIdentity from SEED_VALUE and IsPrimaryKey from the separate
 * key-column set.
 */
using System.Data;

namespace Silver.Models;

// A column of a database table as INFORMATION_SCHEMA.COLUMNS describes it.
public class DbColumnInfo
{
    /// <summary>
    /// Leaves every member at its default: strings null, the length null and all flags false.
    /// </summary>
    public DbColumnInfo()
    {
    }

    // A row of INFORMATION_SCHEMA.COLUMNS; keyColumns holds INFORMATION_SCHEMA.KEY_COLUMN_USAGE.
    public DbColumnInfo(DataRow row, DataSet keyColumns)
    {
        TABLE_CATALOG = Text(row, "TABLE_CATALOG");
        TABLE_SCHEMA = Text(row, "TABLE_SCHEMA");
        TABLE_NAME = Text(row, "TABLE_NAME");
        COLUMN_NAME = Text(row, "COLUMN_NAME");
        DATA_TYPE = Text(row, "DATA_TYPE");
        // Only "YES", in any letter case, gives true; "NO", DBNull or a missing column all give
        // false.
        IS_NULLABLE = string.Equals(Text(row, "IS_NULLABLE"), "YES", StringComparison.OrdinalIgnoreCase);
        // Stays null when the column is missing or DBNull; a stored 50 becomes 50.
        CHARACTER_MAXIMUM_LENGTH = row.Table.Columns.Contains("CHARACTER_MAXIMUM_LENGTH") && row["CHARACTER_MAXIMUM_LENGTH"] != DBNull.Value
            ? Convert.ToInt32(row["CHARACTER_MAXIMUM_LENGTH"])
            : null;
        // Only the presence of a non-null SEED_VALUE counts, and the seed itself is not read, so a
        // seed of 0 still marks an identity.
        IsIdentity = row.Table.Columns.Contains("SEED_VALUE") && row["SEED_VALUE"] != DBNull.Value;

        // SQL Server names primary-key constraints PK_...; the other key columns are foreign keys and unique keys.
        IsPrimaryKey = keyColumns?.Tables.Cast<DataTable>()
            .SelectMany(table => table.Rows.Cast<DataRow>())
            .Any(key => string.Equals(Text(key, "TABLE_NAME"), TABLE_NAME, StringComparison.OrdinalIgnoreCase) &&
                        string.Equals(Text(key, "COLUMN_NAME"), COLUMN_NAME, StringComparison.OrdinalIgnoreCase) &&
                        (TABLE_SCHEMA == null || Text(key, "TABLE_SCHEMA") == null ||
                         string.Equals(Text(key, "TABLE_SCHEMA"), TABLE_SCHEMA, StringComparison.OrdinalIgnoreCase)) &&
                        (Text(key, "CONSTRAINT_NAME") ?? "").StartsWith("PK", StringComparison.OrdinalIgnoreCase)) ?? false;
    }

    public string TABLE_CATALOG { get; set; }

    public string TABLE_SCHEMA { get; set; }

    public string TABLE_NAME { get; set; }

    public string COLUMN_NAME { get; set; }

    public string DATA_TYPE { get; set; }

    public bool IS_NULLABLE { get; set; }

    public int? CHARACTER_MAXIMUM_LENGTH { get; set; }

    // Designed in the editor but not yet in the database.
    public bool IsNewColumn { get; set; }

    /// <summary>
    /// Matches table and column names in any letter case. Schemas are compared only when both sides
    /// have one. The constraint name must start with PK. A null key set gives false.
    /// </summary>
    public bool IsPrimaryKey { get; set; }

    public bool IsIdentity { get; set; }

    /// <summary>
    /// Any non-null value is returned as text, so a number 10 becomes "10".
    /// </summary>
    private static string Text(DataRow row, string column) =>
        row.Table.Columns.Contains(column) && row[column] != DBNull.Value ? Convert.ToString(row[column]) : null;
}
