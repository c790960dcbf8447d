// Stand-in for System.Data.OleDb.OleDbCommand (Windows only): runs the SQL on SQLite, binding plain `?` placeholders in order (`[dbo].` names the file's own tables).
using System.Data.Common;
using System.Text;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

public sealed class OleDbCommand : DbCommand, ICloneable
{
    private string commandText = "";
    private int commandTimeout = 30;

    public OleDbCommand()
    {
    }

    public OleDbCommand(string cmdText)
    {
        CommandText = cmdText;
    }

    public OleDbCommand(string cmdText, OleDbConnection connection)
    {
        CommandText = cmdText;
        Connection = connection;
    }

    public OleDbCommand(string cmdText, OleDbConnection connection, OleDbTransaction transaction)
    {
        CommandText = cmdText;
        Connection = connection;
        Transaction = transaction;
    }

    public override string CommandText
    {
        get => commandText;
        set => commandText = value ?? "";
    }

    public override int CommandTimeout
    {
        get => commandTimeout;
        set => commandTimeout = value >= 0 ? value : throw new ArgumentException("Invalid CommandTimeout value " + value + ".", nameof(value));
    }

    public override CommandType CommandType { get; set; } = CommandType.Text;

    public new OleDbConnection Connection { get; set; }

    protected override DbConnection DbConnection
    {
        get => Connection;
        set => Connection = (OleDbConnection)value;
    }

    public new OleDbParameterCollection Parameters { get; } = new();

    protected override DbParameterCollection DbParameterCollection => Parameters;

    public new OleDbTransaction Transaction { get; set; }

    protected override DbTransaction DbTransaction
    {
        get => Transaction;
        set => Transaction = (OleDbTransaction)value;
    }

    public override bool DesignTimeVisible { get; set; } = true;

    public override UpdateRowSource UpdatedRowSource { get; set; } = UpdateRowSource.Both;

    public override void Cancel()
    {
        // SQLite statements run synchronously on the calling thread; there is nothing to interrupt.
    }

    public override void Prepare()
    {
        using var command = CreateSqliteCommand(nameof(Prepare));
        command.Prepare();
    }

    public new OleDbParameter CreateParameter() => new();

    protected override DbParameter CreateDbParameter() => CreateParameter();

    public override int ExecuteNonQuery()
    {
        using var command = CreateSqliteCommand(nameof(ExecuteNonQuery));
        return command.ExecuteNonQuery();
    }

    public override object ExecuteScalar()
    {
        using var reader = ExecuteReader(CommandBehavior.Default);
        return reader.Read() && reader.FieldCount > 0 ? reader.GetValue(0) : null;
    }

    public new OleDbDataReader ExecuteReader() => ExecuteReader(CommandBehavior.Default);

    public new OleDbDataReader ExecuteReader(CommandBehavior behavior)
    {
        var command = CreateSqliteCommand(nameof(ExecuteReader));
        try
        {
            // Microsoft.Data.Sqlite accepts only these behaviours; key and schema information come from the reader itself.
            const CommandBehavior supported = CommandBehavior.SequentialAccess | CommandBehavior.SingleResult | CommandBehavior.SingleRow;
            // Any other flag, SchemaOnly and KeyInfo among them, is dropped, so a SchemaOnly call
            // still runs the statement and can return rows, whereas System.Data.OleDb returns only
            // column information for it.
            var reader = command.ExecuteReader(behavior & supported);
            return new OleDbDataReader(reader, command, (behavior & CommandBehavior.CloseConnection) != 0 ? Connection : null);
        }
        catch
        {
            command.Dispose();
            throw;
        }
    }

    protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior) => ExecuteReader(behavior);

    public OleDbCommand Clone()
    {
        var clone = new OleDbCommand(commandText, Connection, Transaction)
        {
            CommandType = CommandType,
            CommandTimeout = CommandTimeout,
            UpdatedRowSource = UpdatedRowSource,
            DesignTimeVisible = DesignTimeVisible
        };
        foreach (OleDbParameter parameter in Parameters)
            clone.Parameters.Add(parameter.Clone());
        return clone;
    }

    object ICloneable.Clone() => Clone();

    private SqliteCommand CreateSqliteCommand(string method)
    {
        var connection = Connection ?? throw new InvalidOperationException(method + ": Connection property has not been initialized.");
        if (connection.State != ConnectionState.Open)
            throw new InvalidOperationException(method + " requires an open and available Connection. The connection's current state is closed.");
        if (string.IsNullOrWhiteSpace(commandText))
            throw new InvalidOperationException(method + ": CommandText property has not been initialized");

        var text = CommandType switch
        {
            CommandType.Text => NumberPlaceholders(commandText),
            CommandType.StoredProcedure => StoredProcedures.Translate(connection, commandText, Parameters),
            CommandType.TableDirect => "SELECT * FROM " + QuoteIdentifier(commandText),
            _ => throw new ArgumentOutOfRangeException(nameof(CommandType))
        };
        connection.PrepareCatalog(text);

        var command = connection.Inner.CreateCommand();
        command.CommandText = text;
        command.CommandTimeout = commandTimeout;
        // A command whose Transaction is unset runs in the connection's CurrentTransaction here,
        // whereas System.Data.OleDb throws InvalidOperationException when the connection has a
        // pending local transaction that the command does not name.
        command.Transaction = Transaction?.Inner ?? connection.CurrentTransaction;
        var position = 0;
        foreach (OleDbParameter parameter in Parameters)
        {
            position++;
            // Output and return-value parameters are not sent and never receive a value back,
            // whereas System.Data.OleDb fills them in after the command runs.
            if (parameter.Direction is ParameterDirection.Output or ParameterDirection.ReturnValue)
                continue;
            // Only the value is bound: OleDbType, Size, Precision and Scale are ignored here,
            // whereas System.Data.OleDb binds each parameter with them.
            command.Parameters.AddWithValue("?" + position, ToSqliteValue(parameter.Value));
        }
        return command;
    }

    // OLE DB parameters are positional: the n-th plain `?` outside literals, quoted names and comments becomes `?n`
    // (and the schema `[dbo].` becomes `main.`).
    internal static string NumberPlaceholders(string sql)
    {
        var result = new StringBuilder(sql.Length + 16);
        var count = 0;
        for (var i = 0; i < sql.Length; i++)
        {
            var c = sql[i];
            switch (c)
            {
                // SQL Server's default schema is the file's own: [dbo].[Table] is main.[Table].
                case '[' when string.Compare(sql, i, "[dbo].", 0, 6, StringComparison.OrdinalIgnoreCase) == 0:
                    result.Append("main");
                    i += 4;
                    break;
                case '\'':
                case '"':
                case '[':
                case '`':
                {
                    var close = c == '[' ? ']' : c;
                    var end = i + 1;
                    while (end < sql.Length)
                    {
                        if (sql[end] == close)
                        {
                            if (end + 1 < sql.Length && sql[end + 1] == close)
                            {
                                end += 2;
                                continue;
                            }
                            break;
                        }
                        end++;
                    }
                    end = Math.Min(end, sql.Length - 1);
                    result.Append(sql, i, end - i + 1);
                    i = end;
                    break;
                }
                case '-' when i + 1 < sql.Length && sql[i + 1] == '-':
                {
                    var end = sql.IndexOf('\n', i);
                    end = end < 0 ? sql.Length - 1 : end;
                    result.Append(sql, i, end - i + 1);
                    i = end;
                    break;
                }
                case '/' when i + 1 < sql.Length && sql[i + 1] == '*':
                {
                    var end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    end = end < 0 ? sql.Length - 1 : end + 1;
                    result.Append(sql, i, end - i + 1);
                    i = end;
                    break;
                }
                case '?':
                    result.Append('?').Append(++count);
                    break;
                default:
                    result.Append(c);
                    break;
            }
        }
        return result.ToString();
    }

    private static object ToSqliteValue(object value) => value switch
    {
        null => DBNull.Value,
        // SQL Server compares uniqueidentifiers by value; SQLite compares text, so one spelling is used everywhere.
        Guid guid => guid.ToString("D"),
        bool flag => flag ? 1L : 0L,
        Enum e => Convert.ToInt64(e),
        char ch => ch.ToString(),
        _ => value
    };

    private static string QuoteIdentifier(string name) => "\"" + name.Replace("\"", "\"\"") + "\"";
}
