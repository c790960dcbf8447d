// Stand-in for System.Data.OleDb.OleDbParameterCollection (Windows only): parameters in the order their `?` appear.
using System.Collections;
using System.Data.Common;

namespace System.Data.OleDb;

public sealed class OleDbParameterCollection : DbParameterCollection
{
    private readonly List<OleDbParameter> items = new();

    internal OleDbParameterCollection()
    {
    }

    public override int Count => items.Count;

    public override object SyncRoot => ((ICollection)items).SyncRoot;

    public new OleDbParameter this[int index]
    {
        get => items[index];
        set => items[index] = value;
    }

    public new OleDbParameter this[string parameterName]
    {
        get => items[RequireIndex(parameterName)];
        set => items[RequireIndex(parameterName)] = value;
    }

    public OleDbParameter Add(OleDbParameter value)
    {
        // The same parameter can be added twice here or to two collections.
        // OleDbParameterCollection throws ArgumentException for a parameter that is already in a
        // collection.
        items.Add(value ?? throw new ArgumentNullException(nameof(value)));
        return value;
    }

    public override int Add(object value)
    {
        Add(Cast(value));
        return items.Count - 1;
    }

    public OleDbParameter Add(string parameterName, object value) => Add(new OleDbParameter(parameterName, value));

    public OleDbParameter Add(string parameterName, OleDbType oleDbType) => Add(new OleDbParameter(parameterName, oleDbType));

    public OleDbParameter Add(string parameterName, OleDbType oleDbType, int size) => Add(new OleDbParameter(parameterName, oleDbType, size));

    public OleDbParameter Add(string parameterName, OleDbType oleDbType, int size, string sourceColumn) =>
        Add(new OleDbParameter(parameterName, oleDbType, size, sourceColumn));

    public OleDbParameter AddWithValue(string parameterName, object value) => Add(new OleDbParameter(parameterName, value));

    public override void AddRange(Array values)
    {
        foreach (var value in values)
            Add(value);
    }

    public override void Clear() => items.Clear();

    public override bool Contains(object value) => value is OleDbParameter parameter && items.Contains(parameter);

    public override bool Contains(string value) => IndexOf(value) >= 0;

    public override void CopyTo(Array array, int index) => ((ICollection)items).CopyTo(array, index);

    public override IEnumerator GetEnumerator() => items.GetEnumerator();

    public override int IndexOf(object value) => value is OleDbParameter parameter ? items.IndexOf(parameter) : -1;

    public override int IndexOf(string parameterName) =>
        items.FindIndex(p => string.Equals(p.ParameterName, parameterName, StringComparison.OrdinalIgnoreCase));

    public override void Insert(int index, object value) => items.Insert(index, Cast(value));

    /// <summary>
    /// A parameter that is not in the list is ignored here. OleDbParameterCollection throws
    /// ArgumentException when asked to remove a parameter it does not contain.
    /// </summary>
    public override void Remove(object value) => items.Remove(Cast(value));

    public override void RemoveAt(int index) => items.RemoveAt(index);

    public override void RemoveAt(string parameterName) => items.RemoveAt(RequireIndex(parameterName));

    protected override DbParameter GetParameter(int index) => items[index];

    protected override DbParameter GetParameter(string parameterName) => items[RequireIndex(parameterName)];

    protected override void SetParameter(int index, DbParameter value) => items[index] = Cast(value);

    protected override void SetParameter(string parameterName, DbParameter value) => items[RequireIndex(parameterName)] = Cast(value);

    private int RequireIndex(string parameterName)
    {
        var index = IndexOf(parameterName);
        return index >= 0 ? index : throw new IndexOutOfRangeException("An OleDbParameter with ParameterName '" + parameterName + "' is not contained by this OleDbParameterCollection.");
    }

    private static OleDbParameter Cast(object value) =>
        value as OleDbParameter ?? throw new InvalidCastException("The OleDbParameterCollection only accepts non-null OleDbParameter type objects.");
}
