// Stand-in for System.Data.OleDb.OleDbDataReader (Windows only): reads SQLite rows, typed by the SQL Server type names the columns declare.
using System.Collections;
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

public sealed class OleDbDataReader : DbDataReader
{
    private readonly SqliteDataReader inner;
    private readonly SqliteCommand command;
    private readonly OleDbConnection closeWith;
    private Type[] fieldTypes;

    internal OleDbDataReader(SqliteDataReader inner, SqliteCommand command, OleDbConnection closeWith)
    {
        this.inner = inner;
        this.command = command;
        this.closeWith = closeWith;
    }

    public override int Depth => 0;

    public override int FieldCount => inner.FieldCount;

    public override bool HasRows => inner.HasRows;

    public override bool IsClosed => inner.IsClosed;

    public override int RecordsAffected => inner.RecordsAffected;

    public override object this[int ordinal] => GetValue(ordinal);

    public override object this[string name] => GetValue(GetOrdinal(name));

    public override bool Read() => inner.Read();

    public override bool NextResult()
    {
        fieldTypes = null;
        return inner.NextResult();
    }

    public override void Close()
    {
        if (inner.IsClosed)
            return;
        inner.Close();
        command.Dispose();
        closeWith?.Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            Close();
        base.Dispose(disposing);
    }

    public override string GetName(int ordinal) => inner.GetName(ordinal);

    public override int GetOrdinal(string name) => inner.GetOrdinal(name);

    public override string GetDataTypeName(int ordinal) => inner.GetDataTypeName(ordinal);

    public override Type GetFieldType(int ordinal)
    {
        fieldTypes ??= new Type[inner.FieldCount];
        return fieldTypes[ordinal] ??= MapDeclaredType(inner.GetDataTypeName(ordinal)) ?? inner.GetFieldType(ordinal);
    }

    public override bool IsDBNull(int ordinal) => inner.IsDBNull(ordinal);

    public override object GetValue(int ordinal)
    {
        if (inner.IsDBNull(ordinal))
            return DBNull.Value;
        var type = GetFieldType(ordinal);
        try
        {
            return type switch
            {
                _ when type == typeof(string) => inner.GetString(ordinal),
                _ when type == typeof(int) => checked((int)inner.GetInt64(ordinal)),
                _ when type == typeof(long) => inner.GetInt64(ordinal),
                _ when type == typeof(short) => checked((short)inner.GetInt64(ordinal)),
                _ when type == typeof(byte) => checked((byte)inner.GetInt64(ordinal)),
                _ when type == typeof(bool) => inner.GetBoolean(ordinal),
                _ when type == typeof(double) => inner.GetDouble(ordinal),
                _ when type == typeof(float) => inner.GetFloat(ordinal),
                _ when type == typeof(decimal) => inner.GetDecimal(ordinal),
                _ when type == typeof(Guid) => inner.GetGuid(ordinal),
                _ when type == typeof(DateTime) => inner.GetDateTime(ordinal),
                _ when type == typeof(DateTimeOffset) => inner.GetDateTimeOffset(ordinal),
                _ when type == typeof(TimeSpan) => inner.GetTimeSpan(ordinal),
                _ when type == typeof(byte[]) => inner.GetFieldValue<byte[]>(ordinal),
                _ => inner.GetValue(ordinal)
            };
        }
        catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
        {
            throw new InvalidCastException(
                $"Column '{GetName(ordinal)}' ({GetDataTypeName(ordinal)}) holds '{inner.GetValue(ordinal)}', which is no {type.Name}.", ex);
        }
    }

    public override int GetValues(object[] values)
    {
        var count = Math.Min(values.Length, FieldCount);
        for (var i = 0; i < count; i++)
            values[i] = GetValue(i);
        return count;
    }

    public override T GetFieldValue<T>(int ordinal)
    {
        var value = GetValue(ordinal);
        // A null value with a reference or nullable T gives null here, and other mismatches go
        // through Convert.ChangeType. DbDataReader's own GetFieldValue casts the value and throws
        // InvalidCastException in both cases.
        if (value is DBNull && default(T) == null)
            return default;
        return value is T typed ? typed : (T)Convert.ChangeType(value, Nullable.GetUnderlyingType(typeof(T)) ?? typeof(T));
    }

    public override bool GetBoolean(int ordinal) => Convert.ToBoolean(GetValue(ordinal));

    public override byte GetByte(int ordinal) => Convert.ToByte(GetValue(ordinal));

    public override char GetChar(int ordinal) => inner.GetChar(ordinal);

    public override DateTime GetDateTime(int ordinal) => inner.GetDateTime(ordinal);

    public override decimal GetDecimal(int ordinal) => inner.GetDecimal(ordinal);

    public override double GetDouble(int ordinal) => Convert.ToDouble(GetValue(ordinal));

    public override float GetFloat(int ordinal) => Convert.ToSingle(GetValue(ordinal));

    public override Guid GetGuid(int ordinal) => inner.GetGuid(ordinal);

    public override short GetInt16(int ordinal) => Convert.ToInt16(GetValue(ordinal));

    /// <summary>
    /// Convert.ToInt32 accepts any convertible value, so a text column holding "5" gives 5 here.
    /// OleDbDataReader's typed getters throw InvalidCastException when the column is not of that
    /// type.
    /// </summary>
    public override int GetInt32(int ordinal) => Convert.ToInt32(GetValue(ordinal));

    public override long GetInt64(int ordinal) => Convert.ToInt64(GetValue(ordinal));

    /// <summary>
    /// The text comes straight from SQLite whatever the declared type, so an int column reads as
    /// its digits. OleDbDataReader throws InvalidCastException for a column that is not a string.
    /// </summary>
    public override string GetString(int ordinal) => inner.GetString(ordinal);

    public override long GetBytes(int ordinal, long dataOffset, byte[] buffer, int bufferOffset, int length) =>
        inner.GetBytes(ordinal, dataOffset, buffer, bufferOffset, length);

    public override long GetChars(int ordinal, long dataOffset, char[] buffer, int bufferOffset, int length) =>
        inner.GetChars(ordinal, dataOffset, buffer, bufferOffset, length);

    public override DataTable GetSchemaTable() => inner.GetSchemaTable();

    public override IEnumerator GetEnumerator() => new DbEnumerator(this, closeReader: false);

    // SQL Server type names as declared in the SQLite schema; SQLite's own names (INTEGER, REAL, TEXT, BLOB, NUMERIC),
    // which Microsoft.Data.Sqlite also reports for expressions, keep the value SQLite stored.
    internal static Type MapDeclaredType(string declared)
    {
        var name = SqlServerCatalog.BaseTypeName(declared);
        return name switch
        {
            "tinyint" => typeof(byte),
            "smallint" => typeof(short),
            "int" => typeof(int),
            "bigint" => typeof(long),
            "bit" => typeof(bool),
            "float" => typeof(double),
            "decimal" or "money" or "smallmoney" => typeof(decimal),
            "uniqueidentifier" => typeof(Guid),
            "date" or "datetime" or "datetime2" or "smalldatetime" => typeof(DateTime),
            "datetimeoffset" => typeof(DateTimeOffset),
            "time" => typeof(TimeSpan),
            "char" or "varchar" or "nchar" or "nvarchar" or "ntext" or "xml" or "sysname" => typeof(string),
            "binary" or "varbinary" or "image" or "rowversion" or "timestamp" => typeof(byte[]),
            "sql_variant" => typeof(object),
            _ => null
        };
    }
}
