namespace Silver.Models.EditModel;

// An OLE DB domain of a solution as the designer shows it, with its connection string decrypted.
public class OleDBEditModel
{
    public string Identifier { get; set; }

    public string ConnectionString { get; set; }

    public string ConnectionStringEncrypted { get; set; }

    // The provider type of the domain (the configuration's OleDBType, e.g. "MSSQLSERVER").
    public string MSSQLSERVER { get; set; }

    public bool Registered { get; set; }
}
