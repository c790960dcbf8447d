namespace Silver.Models.EditModel;

// The SQL that recreates one database object (and optionally its rows) that a dependency tree needs.
public class DependencyScript
{
    public string Name { get; set; }

    // The object's type as SQL Server names it: "USER_TABLE" or "VIEW".
    public string ScriptType { get; set; }

    public string Script { get; set; }

    public string DataScript { get; set; }

    public int Order { get; set; }
}
