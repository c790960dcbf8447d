using System.Data.OleDb;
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
        using OleDbConnection connection = Open(applicationDocument);
        using OleDbCommand command = Command(connection, sql, parameters);
        using OleDbDataReader reader = command.ExecuteReader();
        SilverBusinessEntityList list = new();
        while (reader.Read())
        {
            BusinessEntity entity = new() { Configuration = new BusinessEntityConfiguration { Name = entityName } };
            for (int i = 0; i < reader.FieldCount; i++)
            {
                string column = reader.GetName(i);
                entity.Properties.Add(new BusinessEntityProperty
                {
                    Name = column,
                    Value = reader.IsDBNull(i) ? null : reader.GetValue(i),
                    PrimaryKey = string.Equals(column, keyColumn, StringComparison.OrdinalIgnoreCase),
                    Mapping = new BusinessEntityPropertyMapping { PropertyName = column },
                    Base = new BaseEntityProperty
                    {
                        Mapping = new BaseEntityPropertyMapping
                        {
                            BaseEntityName = entityName, BaseEntityPropertyName = column, DataType = reader.GetDataTypeName(i)
                        }
                    }
                });
            }

            list.Add(new SilverBusinessEntity { Name = entityName, Data = entity });
        }

        return list;
    }

    public static SilverBusinessEntity QueryOne(XmlDocument applicationDocument, string entityName, string keyColumn,
        string sql, params object[] parameters) =>
        Query(applicationDocument, entityName, keyColumn, sql, parameters).FirstOrDefault();

    // The number of rows changed.
    public static int Execute(XmlDocument applicationDocument, string sql, params object[] parameters)
    {
        using OleDbConnection connection = Open(applicationDocument);
        using OleDbCommand command = Command(connection, sql, parameters);
        return command.ExecuteNonQuery();
    }

    private static OleDbConnection Open(XmlDocument applicationDocument)
    {
        string connectionString = applicationDocument?.SelectSingleNode("//CentralDatabase/@connectionString")?.Value ??
            throw new InvalidOperationException("The application XML names no CentralDatabase.");
        OleDbConnection connection = new(connectionString);
        connection.Open();
        return connection;
    }

    private static OleDbCommand Command(OleDbConnection connection, string sql, object[] parameters)
    {
        OleDbCommand command = new(sql, connection);
        foreach (object parameter in parameters)
        {
            command.Parameters.AddWithValue("?", parameter ?? DBNull.Value);
        }

        return command;
    }
}
