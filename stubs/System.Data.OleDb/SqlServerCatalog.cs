// Stand-in for SQL Server's catalog (INFORMATION_SCHEMA.COLUMNS/KEY_COLUMN_USAGE, sys.columns/identity_columns, OBJECT_ID), built from the SQLite file's own schema.
using System.Text.RegularExpressions;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

internal sealed class SqlServerCatalog
{
    private static readonly Regex Reference = new(@"\bINFORMATION_SCHEMA\s*\.|\bsys\s*\.|\bOBJECT_ID\s*\(", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex Identity = new(@"\bIDENTITY\b\s*(\(\s*(?<seed>[+-]?\d+)\s*,\s*(?<step>[+-]?\d+)\s*\))?", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TypeName = new(@"^\s*(?<name>[A-Za-z_][A-Za-z0-9_]*(\s+[A-Za-z_][A-Za-z0-9_]*)*)\s*(\(\s*(?<a>[^,)]*?)\s*(,\s*(?<b>[^)]*?)\s*)?\))?\s*$", RegexOptions.Compiled);

    // Catalog columns are declared with SQL Server's types so that the reader hands out the same CLR types.
    private const string Schema = """
        CREATE TABLE INFORMATION_SCHEMA.COLUMNS (
            TABLE_CATALOG nvarchar(128) COLLATE NOCASE, TABLE_SCHEMA nvarchar(128) COLLATE NOCASE, TABLE_NAME nvarchar(128) COLLATE NOCASE,
            COLUMN_NAME nvarchar(128) COLLATE NOCASE, ORDINAL_POSITION int, COLUMN_DEFAULT nvarchar(4000), IS_NULLABLE varchar(3),
            DATA_TYPE nvarchar(128) COLLATE NOCASE, CHARACTER_MAXIMUM_LENGTH int, CHARACTER_OCTET_LENGTH int, NUMERIC_PRECISION tinyint,
            NUMERIC_PRECISION_RADIX smallint, NUMERIC_SCALE int, DATETIME_PRECISION smallint);
        CREATE TABLE INFORMATION_SCHEMA.KEY_COLUMN_USAGE (
            CONSTRAINT_CATALOG nvarchar(128) COLLATE NOCASE, CONSTRAINT_SCHEMA nvarchar(128) COLLATE NOCASE, CONSTRAINT_NAME nvarchar(128) COLLATE NOCASE,
            TABLE_CATALOG nvarchar(128) COLLATE NOCASE, TABLE_SCHEMA nvarchar(128) COLLATE NOCASE, TABLE_NAME nvarchar(128) COLLATE NOCASE,
            COLUMN_NAME nvarchar(128) COLLATE NOCASE, ORDINAL_POSITION int);
        CREATE TABLE sys.columns (
            object_id int, name nvarchar(128) COLLATE NOCASE, column_id int, is_nullable bit, is_identity bit);
        CREATE TABLE sys.identity_columns (
            object_id int, name nvarchar(128) COLLATE NOCASE, column_id int, is_nullable bit, is_identity bit,
            seed_value sql_variant, increment_value sql_variant, last_value sql_variant);
        """;

    private readonly SqliteConnection connection;
    private readonly string catalogName;
    private readonly Dictionary<string, int> objectIds = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, string> objectKinds = new(StringComparer.OrdinalIgnoreCase);
    private long builtForSchemaVersion = -1;

    public SqlServerCatalog(SqliteConnection connection, string catalogName)
    {
        this.connection = connection;
        this.catalogName = catalogName;
    }

    public void Attach()
    {
        using (var command = connection.CreateCommand())
        {
            command.CommandText = "ATTACH DATABASE ':memory:' AS INFORMATION_SCHEMA; ATTACH DATABASE ':memory:' AS sys; " + Schema;
            command.ExecuteNonQuery();
        }
        connection.CreateFunction<string, int?>("OBJECT_ID", name => ObjectId(name), isDeterministic: false);
        connection.CreateFunction<string, string, int?>("OBJECT_ID", (name, type) => ObjectId(name, type), isDeterministic: false);
    }

    public void RefreshIfReferenced(string commandText, SqliteTransaction transaction)
    {
        if (!Reference.IsMatch(commandText))
            return;
        var version = Convert.ToInt64(Scalar("PRAGMA main.schema_version", transaction));
        if (version == builtForSchemaVersion)
            return;
        Rebuild(transaction);
        builtForSchemaVersion = version;
    }

    // SQL Server type name of a declared column type: first word, lower case ("nvarchar(100)" → "nvarchar").
    internal static string BaseTypeName(string declared)
    {
        if (string.IsNullOrWhiteSpace(declared))
            return "";
        var text = declared.Trim();
        var end = text.IndexOfAny([' ', '(', '\t']);
        return (end < 0 ? text : text[..end]).ToLowerInvariant();
    }

    /// <summary>
    /// Unlike SQL Server's OBJECT_ID, which resolves the schema and database parts of the name and
    /// accepts any object type code, this drops everything before the last dot and knows only 'U'
    /// for tables and 'V' for views, so any other type code gives null even for an existing table
    /// or view.
    /// </summary>
    private int? ObjectId(string name, string type = null)
    {
        if (name == null)
            return null;
        // "dbo.Table", "[dbo].[Table]", "Table": SQLite has one schema, so only the last part counts.
        var last = name.Trim();
        var dot = last.LastIndexOf('.');
        if (dot >= 0)
            last = last[(dot + 1)..];
        last = last.Trim().TrimStart('[', '"').TrimEnd(']', '"');
        if (!objectIds.TryGetValue(last, out var id))
            return null;
        if (type == null)
            return id;
        var kind = objectKinds[last];
        return string.Equals(type.Trim(), kind == "view" ? "V" : "U", StringComparison.OrdinalIgnoreCase) ? id : null;
    }

    private void Rebuild(SqliteTransaction transaction)
    {
        var objects = new List<(int Id, string Name, string Kind)>();
        using (var command = Command("SELECT rowid, name, type FROM main.sqlite_master WHERE type IN ('table', 'view') AND name NOT LIKE 'sqlite\\_%' ESCAPE '\\' ORDER BY rowid", transaction))
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
                objects.Add((checked((int)reader.GetInt64(0)), reader.GetString(1), reader.GetString(2)));
        }

        objectIds.Clear();
        objectKinds.Clear();
        foreach (var o in objects)
        {
            objectIds[o.Name] = o.Id;
            objectKinds[o.Name] = o.Kind;
        }

        Execute("DELETE FROM INFORMATION_SCHEMA.COLUMNS; DELETE FROM INFORMATION_SCHEMA.KEY_COLUMN_USAGE; DELETE FROM sys.columns; DELETE FROM sys.identity_columns;", transaction);
        foreach (var o in objects)
            AddObject(o.Id, o.Name, o.Kind, transaction);
    }

    private void AddObject(int objectId, string table, string kind, SqliteTransaction transaction)
    {
        var columns = new List<(int Cid, string Name, string Type, bool NotNull, string Default, int Pk)>();
        using (var command = Command("SELECT cid, name, type, \"notnull\", dflt_value, pk FROM pragma_table_info($t, 'main') ORDER BY cid", transaction))
        {
            command.Parameters.AddWithValue("$t", table);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                columns.Add(((int)reader.GetInt64(0), reader.GetString(1), reader.IsDBNull(2) ? "" : reader.GetString(2),
                    reader.GetInt64(3) != 0, reader.IsDBNull(4) ? null : reader.GetString(4), (int)reader.GetInt64(5)));
        }

        var keyColumns = columns.Where(c => c.Pk > 0).OrderBy(c => c.Pk).ToList();
        // An INTEGER PRIMARY KEY column is SQLite's rowid: it numbers new rows itself, as an identity column does.
        var rowidAlias = kind == "table" && keyColumns.Count == 1 && string.Equals(keyColumns[0].Type.Trim(), "INTEGER", StringComparison.OrdinalIgnoreCase)
            ? keyColumns[0].Name
            : null;

        foreach (var column in columns)
        {
            var type = Describe(column.Type);
            var isIdentity = type.Identity || column.Name == rowidAlias;
            var nullable = !(column.NotNull || column.Pk > 0);
            var columnId = column.Cid + 1;

            // SQL Server wraps a numeric default in two pairs of parentheses, so 0 is reported as
            // ((0)), but here every SQLite default gets one pair, so 0 becomes (0).
            Execute("""
                INSERT INTO INFORMATION_SCHEMA.COLUMNS VALUES ($catalog, 'dbo', $table, $column, $ordinal, $default, $nullable, $type,
                    $charMax, $octets, $precision, $radix, $scale, $dtPrecision)
                """, transaction,
                ("$catalog", catalogName), ("$table", table), ("$column", column.Name), ("$ordinal", columnId),
                ("$default", column.Default == null ? null : "(" + column.Default + ")"), ("$nullable", nullable ? "YES" : "NO"),
                ("$type", type.Name), ("$charMax", type.CharacterMaximumLength), ("$octets", type.CharacterOctetLength),
                ("$precision", type.NumericPrecision), ("$radix", type.NumericPrecisionRadix), ("$scale", type.NumericScale),
                ("$dtPrecision", type.DateTimePrecision));

            Execute("INSERT INTO sys.columns VALUES ($id, $column, $columnId, $nullable, $identity)", transaction,
                ("$id", objectId), ("$column", column.Name), ("$columnId", columnId), ("$nullable", nullable), ("$identity", isIdentity));

            if (isIdentity)
            {
                // In SQL Server, last_value is the last value the identity handed out, and it
                // stays after rows are deleted. Here it is the column's current maximum, taken
                // only when the catalog is rebuilt. Inserts and deletes do not change
                // main.schema_version, so the value stays as it was until the schema changes.
                var lastValue = Scalar($"SELECT MAX({Quote(column.Name)}) FROM main.{Quote(table)}", transaction);
                Execute("INSERT INTO sys.identity_columns VALUES ($id, $column, $columnId, 0, 1, $seed, $step, $last)", transaction,
                    ("$id", objectId), ("$column", column.Name), ("$columnId", columnId), ("$seed", type.Seed), ("$step", type.Increment),
                    ("$last", lastValue));
            }
        }

        if (kind != "table")
            return;

        // SQL Server reports each constraint's own declared or generated name. Here the names are
        // made up instead: PK_table; FK_table_referenced, with the SQLite key id added when more
        // than one key references the same table; and UQ_table_n for UNIQUE constraints. They will
        // not match the names a SQL Server database would give.
        foreach (var key in keyColumns)
            AddKeyColumn("PK_" + table, table, key.Name, key.Pk, transaction);

        var foreignKeys = new List<(long Id, long Seq, string Referenced, string From)>();
        using (var command = Command("SELECT id, seq, \"table\", \"from\" FROM pragma_foreign_key_list($t, 'main') ORDER BY id, seq", transaction))
        {
            command.Parameters.AddWithValue("$t", table);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                foreignKeys.Add((reader.GetInt64(0), reader.GetInt64(1), reader.GetString(2), reader.GetString(3)));
        }
        foreach (var group in foreignKeys.GroupBy(f => f.Id))
        {
            var first = group.First();
            var name = "FK_" + table + "_" + first.Referenced + (foreignKeys.Count(f => f.Referenced == first.Referenced && f.Seq == 0) > 1 ? "_" + first.Id : "");
            foreach (var part in group)
                AddKeyColumn(name, table, part.From, (int)part.Seq + 1, transaction);
        }

        var uniqueIndexes = new List<string>();
        using (var command = Command("SELECT name FROM pragma_index_list($t, 'main') WHERE origin = 'u' ORDER BY seq DESC", transaction))
        {
            command.Parameters.AddWithValue("$t", table);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                uniqueIndexes.Add(reader.GetString(0));
        }
        for (var i = 0; i < uniqueIndexes.Count; i++)
        {
            using var command = Command("SELECT seqno, name FROM pragma_index_info($i, 'main') ORDER BY seqno", transaction);
            command.Parameters.AddWithValue("$i", uniqueIndexes[i]);
            using var reader = command.ExecuteReader();
            while (reader.Read())
                AddKeyColumn("UQ_" + table + "_" + (i + 1), table, reader.GetString(1), (int)reader.GetInt64(0) + 1, transaction);
        }
    }

    private void AddKeyColumn(string constraint, string table, string column, int ordinal, SqliteTransaction transaction) =>
        Execute("INSERT INTO INFORMATION_SCHEMA.KEY_COLUMN_USAGE VALUES ($catalog, 'dbo', $constraint, $catalog, 'dbo', $table, $column, $ordinal)",
            transaction, ("$catalog", catalogName), ("$constraint", constraint), ("$table", table), ("$column", column), ("$ordinal", ordinal));

    private record ColumnType(string Name, int? CharacterMaximumLength, int? CharacterOctetLength, int? NumericPrecision,
        int? NumericPrecisionRadix, int? NumericScale, int? DateTimePrecision, bool Identity, long Seed, long Increment);

    // What INFORMATION_SCHEMA.COLUMNS says for a declared type. SQLite rejects "(max)", so a character or binary type
    // declared without a length is reported as (max), i.e. -1.
    private static ColumnType Describe(string declared)
    {
        var text = declared ?? "";
        var identity = Identity.Match(text);
        long seed = 1, step = 1;
        if (identity.Success)
        {
            if (identity.Groups["seed"].Success)
            {
                seed = long.Parse(identity.Groups["seed"].Value);
                step = long.Parse(identity.Groups["step"].Value);
            }
            text = text.Remove(identity.Index, identity.Length);
        }

        var match = TypeName.Match(text);
        if (!match.Success)
            return new ColumnType(text.Trim().Length == 0 ? "sql_variant" : BaseTypeName(text), null, null, null, null, null, null, identity.Success, seed, step);

        var name = match.Groups["name"].Value.ToLowerInvariant();
        name = name switch
        {
            "integer" => "int",
            "character" => "char",
            "character varying" => "varchar",
            "double precision" => "float",
            "dec" => "decimal",
            _ => name
        };
        int? a = int.TryParse(match.Groups["a"].Value, out var first) ? first : match.Groups["a"].Value.Equals("max", StringComparison.OrdinalIgnoreCase) ? -1 : null;
        int? b = int.TryParse(match.Groups["b"].Value, out var second) ? second : null;

        int? Length(int bytesPerChar) => a is null or -1 ? -1 : a * bytesPerChar;

        return name switch
        {
            "char" or "varchar" or "binary" or "varbinary" => new ColumnType(name, a ?? -1, Length(1), null, null, null, null, identity.Success, seed, step),
            "nchar" or "nvarchar" => new ColumnType(name, a ?? -1, Length(2), null, null, null, null, identity.Success, seed, step),
            "text" or "image" => new ColumnType(name, int.MaxValue, int.MaxValue, null, null, null, null, identity.Success, seed, step),
            "ntext" => new ColumnType(name, int.MaxValue / 2, int.MaxValue - 1, null, null, null, null, identity.Success, seed, step),
            "xml" => new ColumnType(name, -1, -1, null, null, null, null, identity.Success, seed, step),
            "tinyint" => Numeric(name, 3, 10, 0),
            "smallint" => Numeric(name, 5, 10, 0),
            "int" => Numeric(name, 10, 10, 0),
            "bigint" => Numeric(name, 19, 10, 0),
            "decimal" or "numeric" => Numeric(name, a ?? 18, 10, b ?? 0),
            "money" => Numeric(name, 19, 10, 4),
            "smallmoney" => Numeric(name, 10, 10, 4),
            "float" => Numeric(name, a is > 0 and <= 24 ? 24 : 53, 2, null),
            "real" => Numeric(name, 24, 2, null),
            "datetime" => Moment(name, 3),
            "smalldatetime" or "date" => Moment(name, 0),
            "datetime2" or "time" or "datetimeoffset" => Moment(name, a ?? 7),
            _ => new ColumnType(name, null, null, null, null, null, null, identity.Success, seed, step)
        };

        ColumnType Numeric(string n, int precision, int radix, int? scale) =>
            new(n, null, null, precision, radix, scale, null, identity.Success, seed, step);

        ColumnType Moment(string n, int precision) =>
            new(n, null, null, null, null, null, precision, identity.Success, seed, step);
    }

    private SqliteCommand Command(string sql, SqliteTransaction transaction)
    {
        var command = connection.CreateCommand();
        command.CommandText = sql;
        command.Transaction = transaction;
        return command;
    }

    private object Scalar(string sql, SqliteTransaction transaction)
    {
        using var command = Command(sql, transaction);
        return command.ExecuteScalar();
    }

    private void Execute(string sql, SqliteTransaction transaction, params (string Name, object Value)[] parameters)
    {
        using var command = Command(sql, transaction);
        foreach (var (name, value) in parameters)
            command.Parameters.AddWithValue(name, value ?? DBNull.Value);
        command.ExecuteNonQuery();
    }

    private static string Quote(string identifier) => "\"" + identifier.Replace("\"", "\"\"") + "\"";
}
