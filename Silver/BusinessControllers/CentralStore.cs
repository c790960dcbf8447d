using System.Xml;
using Silver.BusinessEntities;

namespace Silver.BusinessControllers;

// The application's central database (users, access controllers, roles, partners, solutions), reached through
// OLE DB with the connection string of <CentralDatabase connectionString="…"/> in the application XML.
internal static class CentralStore
{
    // A user's row with the type and user controller of its access controller.
    public const string UserSelect =
        "SELECT U.*, A.ACCESSCONTROLLERTYPE, A.BusinessController, A.RESETPASSWORDEMAIL FROM USERS U " +
        "JOIN ACCESSCONTROLLERS A ON A.ACCESSCONTROLLERID = U.ACCESSCONTROLLERID ";

    // Each row as an entity named entityName, a property for each column; keyColumn is its key.
    public static SilverBusinessEntityList Query(XmlDocument applicationDocument, string entityName, string keyColumn,
        string sql, params object[] parameters)
    {
        SilverBusinessEntityList list = new();
        foreach (Dictionary<string, object> row in BusinessEntityStore.Read(ConnectionString(applicationDocument), sql, parameters))
        {
            BusinessEntity entity = new() { Configuration = new BusinessEntityConfiguration { Name = entityName } };
            entity.Properties.AddRange(row.Select(column => new BusinessEntityProperty
            {
                Name = column.Key,
                Value = column.Value,
                PrimaryKey = string.Equals(column.Key, keyColumn, StringComparison.OrdinalIgnoreCase),
                Mapping = new BusinessEntityPropertyMapping { PropertyName = column.Key },
                Base = new BaseEntityProperty
                {
                    Mapping = new BaseEntityPropertyMapping { BaseEntityName = entityName, BaseEntityPropertyName = column.Key }
                }
            }));
            list.Add(new SilverBusinessEntity { Name = entityName, Data = entity });
        }

        return list;
    }

    public static SilverBusinessEntity QueryOne(XmlDocument applicationDocument, string entityName, string keyColumn,
        string sql, params object[] parameters) =>
        Query(applicationDocument, entityName, keyColumn, sql, parameters).FirstOrDefault();

    // The number of rows changed.
    public static int Execute(XmlDocument applicationDocument, string sql, params object[] parameters) =>
        BusinessEntityStore.Execute(ConnectionString(applicationDocument), sql, parameters);

    private static string ConnectionString(XmlDocument applicationDocument) =>
        applicationDocument?.SelectSingleNode("//CentralDatabase/@connectionString")?.Value ??
        throw new InvalidOperationException("The application XML names no CentralDatabase.");
}
