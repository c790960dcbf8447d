using System.Data.Common;
using System.Data.OleDb;

namespace Silver.BusinessEntities;

// Where the rows of a business entity are kept: a table of an OLE DB domain. The SQL is such that SQL Server and the
// SQLite stand-in both run it; paging is done here.
public class BusinessEntityStore
{
    public string ConnectionString { get; set; }

    public string Table { get; set; }

    // The column of each property, by property name.
    public Dictionary<string, string> Columns { get; set; } = new(StringComparer.OrdinalIgnoreCase);

    // A new entity of the template's configuration and properties, without values.
    public BusinessEntity NewEntity(IBusinessEntity template) => new()
    {
        Configuration = template.Configuration,
        Properties = [.. template.Properties.Select(p => new BusinessEntityProperty { Name = p.Name, PrimaryKey = p.PrimaryKey, Mapping = p.Mapping, Base = p.Base })]
    };

    // The entity of a row read with Select.
    public BusinessEntity Entity(IBusinessEntity template, Dictionary<string, object> row)
    {
        BusinessEntity entity = NewEntity(template);
        entity.EditMode = EditModes.Modify;
        entity.Properties.ForEach(p => p.Value = row[Columns[p.Name]]);
        return entity;
    }

    // SELECT of every mapped column, filtered and ordered as given.
    public string Select(string where, string orderBy) =>
        $"SELECT {string.Join(", ", Columns.Values)} FROM {Table}" + (where.Length > 0 ? " WHERE " + where : "") +
        (orderBy.Length > 0 ? " ORDER BY " + orderBy : "");

    // The SQL condition of a search property's operator and value(s); its parameters are added to parameters.
    public string Condition(BusinessEntityProperty property, List<object> parameters)
    {
        string column = Columns[property.Name];
        string Compare(string op)
        {
            parameters.Add(property.Value);
            return $"{column} {op} ?";
        }

        string Like(string op, string pattern)
        {
            parameters.Add(string.Format(pattern, property.Value));
            return $"{column} {op} ?";
        }

        string Between(string op)
        {
            parameters.Add(property.Value);
            parameters.Add(property.SearchRangeEndValue);
            return $"{column} {op} ? AND ?";
        }

        return property.SearchOperator.ToUpperInvariant() switch
        {
            "EQ" => Compare("="),
            "NE" => Compare("<>"),
            "GT" => Compare(">"),
            "GE" => Compare(">="),
            "LT" => Compare("<"),
            "LE" => Compare("<="),
            "CONTAINS" => Like("LIKE", "%{0}%"),
            "NOTCONTAINS" => Like("NOT LIKE", "%{0}%"),
            "STARTSWITH" => Like("LIKE", "{0}%"),
            "ENDSWITH" => Like("LIKE", "%{0}"),
            "ISNULL" => $"{column} IS NULL",
            "ISNOTNULL" => $"{column} IS NOT NULL",
            "BETWEEN" => Between("BETWEEN"),
            "NOTBETWEEN" => Between("NOT BETWEEN"),
            "IN" => In(column, property.InValues as System.Collections.IEnumerable, parameters),
            _ => throw new NotSupportedException($"The search operator {property.SearchOperator} of {property.Name} is not known.")
        };
    }

    // "1 = 0" for an empty or missing list.
    private static string In(string column, System.Collections.IEnumerable values, List<object> parameters)
    {
        List<object> items = values is null or string ? [] : values.Cast<object>().ToList();
        parameters.AddRange(items);
        return items.Count == 0 ? "1 = 0" : $"{column} IN ({string.Join(", ", items.Select(_ => "?"))})";
    }

    // Each row as column name → value (null for NULL), in the query's column order.
    public static List<Dictionary<string, object>> Read(string connectionString, string sql, params object[] parameters)
    {
        using OleDbConnection connection = new(connectionString);
        using OleDbCommand command = Command(connection, sql, parameters);
        connection.Open();
        using OleDbDataReader reader = command.ExecuteReader();
        List<Dictionary<string, object>> rows = new();
        while (reader.Read())
        {
            Dictionary<string, object> row = new(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < reader.FieldCount; i++)
            {
                row[reader.GetName(i)] = reader.IsDBNull(i) ? null : reader.GetValue(i);
            }

            rows.Add(row);
        }

        return rows;
    }

    // The number of rows changed.
    public static int Execute(string connectionString, string sql, params object[] parameters)
    {
        using OleDbConnection connection = new(connectionString);
        using OleDbCommand command = Command(connection, sql, parameters);
        connection.Open();
        return command.ExecuteNonQuery();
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
