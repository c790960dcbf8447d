// Stand-in for System.Data.OleDb.OleDbConnection (Windows only): opens the SQLite file named by `Data Source` (Provider= is ignored).
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

public sealed class OleDbConnection : DbConnection, ICloneable
{
    private string connectionString = "";
    private SqliteConnection inner;
    private SqlServerCatalog catalog;

    public OleDbConnection()
    {
    }

    public OleDbConnection(string connectionString)
    {
        ConnectionString = connectionString;
    }

    public override string ConnectionString
    {
        get => connectionString;
        set
        {
            if (inner != null)
                throw new InvalidOperationException("Not allowed to change the 'ConnectionString' property. The connection's current state is open.");
            // Any string is stored here. System.Data.OleDb rejects a connection string that names
            // no Provider, and this stub never reads Provider when opening.
            connectionString = value ?? "";
        }
    }

    public override string DataSource => GetSetting("Data Source") ?? GetSetting("DataSource") ?? "";

    public override string Database => GetSetting("Initial Catalog") ?? (DataSource.Length == 0 ? "" : Path.GetFileNameWithoutExtension(DataSource));

    public string Provider => GetSetting("Provider") ?? "";

    public override string ServerVersion => Inner.ServerVersion;

    public override ConnectionState State => inner?.State ?? ConnectionState.Closed;

    internal SqliteConnection Inner => inner ?? throw new InvalidOperationException("The connection is not open.");

    internal SqliteTransaction CurrentTransaction { get; set; }

    public override void Open()
    {
        if (inner != null)
            throw new InvalidOperationException("The connection was not closed. The connection's current state is open.");
        var path = DataSource;
        if (path.Length == 0)
            throw new InvalidOperationException("The connection string names no 'Data Source' (the SQLite file).");

        // No pooling: the catalog schemas are attached to each opened handle.
        var builder = new SqliteConnectionStringBuilder { DataSource = path, Mode = SqliteOpenMode.ReadWrite, Pooling = false };
        var connection = new SqliteConnection(builder.ToString());
        try
        {
            connection.Open();
            catalog = new SqlServerCatalog(connection, Database);
            catalog.Attach();
        }
        catch
        {
            connection.Dispose();
            catalog = null;
            throw;
        }
        inner = connection;
        OnStateChange(new StateChangeEventArgs(ConnectionState.Closed, ConnectionState.Open));
    }

    public override void Close()
    {
        if (inner == null)
            return;
        CurrentTransaction = null;
        inner.Dispose();
        inner = null;
        catalog = null;
        OnStateChange(new StateChangeEventArgs(ConnectionState.Open, ConnectionState.Closed));
    }

    public override void ChangeDatabase(string databaseName) =>
        throw new NotSupportedException("The SQLite stand-in has one database per file; open another connection instead.");

    public new OleDbTransaction BeginTransaction() => (OleDbTransaction)BeginDbTransaction(IsolationLevel.Unspecified);

    public new OleDbTransaction BeginTransaction(IsolationLevel isolationLevel) => (OleDbTransaction)BeginDbTransaction(isolationLevel);

    protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
    {
        if (CurrentTransaction != null)
            throw new InvalidOperationException("OleDbConnection does not support parallel transactions.");
        var transaction = isolationLevel == IsolationLevel.Unspecified ? Inner.BeginTransaction() : Inner.BeginTransaction(isolationLevel);
        CurrentTransaction = transaction;
        return new OleDbTransaction(this, transaction, isolationLevel);
    }

    public new OleDbCommand CreateCommand() => new() { Connection = this };

    protected override DbCommand CreateDbCommand() => CreateCommand();

    public object Clone() => new OleDbConnection(connectionString);

    internal void PrepareCatalog(string commandText) => catalog?.RefreshIfReferenced(commandText, CurrentTransaction);

    protected override void Dispose(bool disposing)
    {
        if (disposing)
            Close();
        base.Dispose(disposing);
    }

    private string GetSetting(string key)
    {
        var builder = new DbConnectionStringBuilder { ConnectionString = connectionString };
        return builder.TryGetValue(key, out var value) ? value?.ToString() : null;
    }
}
