namespace Silver.Models;

// A column of a database table as INFORMATION_SCHEMA.COLUMNS describes it.
public class DbColumnInfo
{
    public string TABLE_CATALOG { get; set; }

    public string TABLE_SCHEMA { get; set; }

    public string TABLE_NAME { get; set; }

    public string COLUMN_NAME { get; set; }

    public string DATA_TYPE { get; set; }

    public bool IS_NULLABLE { get; set; }

    public int? CHARACTER_MAXIMUM_LENGTH { get; set; }

    // Designed in the editor but not yet in the database.
    public bool IsNewColumn { get; set; }
}
