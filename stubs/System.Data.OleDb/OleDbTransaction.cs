// Stand-in for System.Data.OleDb.OleDbTransaction (Windows only): a SQLite transaction.
using System.Data.Common;
using Microsoft.Data.Sqlite;

namespace System.Data.OleDb;

public sealed class OleDbTransaction : DbTransaction
{
    private readonly OleDbConnection connection;
    private readonly IsolationLevel isolationLevel;

    internal OleDbTransaction(OleDbConnection connection, SqliteTransaction inner, IsolationLevel isolationLevel)
    {
        this.connection = connection;
        this.isolationLevel = isolationLevel;
        Inner = inner;
    }

    internal SqliteTransaction Inner { get; private set; }

    public new OleDbConnection Connection => Inner == null ? null : connection;

    protected override DbConnection DbConnection => Connection;

    public override IsolationLevel IsolationLevel => Inner?.IsolationLevel ?? isolationLevel;

    public override void Commit()
    {
        Active().Commit();
        End();
    }

    public override void Rollback()
    {
        Active().Rollback();
        End();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing && Inner != null)
        {
            Inner.Dispose();
            End();
        }
        base.Dispose(disposing);
    }

    private SqliteTransaction Active() =>
        Inner ?? throw new InvalidOperationException("This OleDbTransaction has completed; it is no longer usable.");

    private void End()
    {
        if (connection.CurrentTransaction == Inner)
            connection.CurrentTransaction = null;
        Inner = null;
    }
}
