// Stand-in for System.Data.OleDb.OleDbDataAdapter (Windows only): fills DataSets from the SQLite-backed OleDbCommand.
using System.Data.Common;

namespace System.Data.OleDb;

/// <summary>
/// Unlike System.Data.OleDb, this adapter offers no RowUpdating or RowUpdated events and no Fill
/// overloads that take ADO recordsets.
/// </summary>
public sealed class OleDbDataAdapter : DbDataAdapter
{
    public OleDbDataAdapter()
    {
    }

    public OleDbDataAdapter(OleDbCommand selectCommand)
    {
        SelectCommand = selectCommand;
    }

    public OleDbDataAdapter(string selectCommandText, OleDbConnection selectConnection)
    {
        SelectCommand = new OleDbCommand(selectCommandText, selectConnection);
    }

    public OleDbDataAdapter(string selectCommandText, string selectConnectionString)
    {
        SelectCommand = new OleDbCommand(selectCommandText, new OleDbConnection(selectConnectionString));
    }

    public new OleDbCommand SelectCommand
    {
        get => (OleDbCommand)base.SelectCommand;
        set => base.SelectCommand = value;
    }

    public new OleDbCommand InsertCommand
    {
        get => (OleDbCommand)base.InsertCommand;
        set => base.InsertCommand = value;
    }

    public new OleDbCommand UpdateCommand
    {
        get => (OleDbCommand)base.UpdateCommand;
        set => base.UpdateCommand = value;
    }

    public new OleDbCommand DeleteCommand
    {
        get => (OleDbCommand)base.DeleteCommand;
        set => base.DeleteCommand = value;
    }
}
