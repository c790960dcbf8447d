// Stand-in for System.Data.OleDb.OleDbParameter (Windows only): a positional parameter handed to SQLite as ?n.
using System.Data.Common;

namespace System.Data.OleDb;

public sealed class OleDbParameter : DbParameter, ICloneable
{
    private OleDbType? oleDbType;
    private string parameterName = "";
    private string sourceColumn = "";

    public OleDbParameter()
    {
    }

    public OleDbParameter(string name, object value)
    {
        ParameterName = name;
        Value = value;
    }

    public OleDbParameter(string name, OleDbType dataType)
    {
        ParameterName = name;
        OleDbType = dataType;
    }

    public OleDbParameter(string name, OleDbType dataType, int size) : this(name, dataType)
    {
        Size = size;
    }

    public OleDbParameter(string name, OleDbType dataType, int size, string srcColumn) : this(name, dataType, size)
    {
        SourceColumn = srcColumn;
    }

    public OleDbType OleDbType
    {
        get => oleDbType ?? InferType(Value);
        set => oleDbType = value;
    }

    public override DbType DbType
    {
        get => ToDbType(OleDbType);
        set => oleDbType = FromDbType(value);
    }

    /// <summary>
    /// An undefined direction value is stored as it is, while System.Data.OleDb rejects it with an
    /// exception.
    /// </summary>
    public override ParameterDirection Direction { get; set; } = ParameterDirection.Input;

    public override bool IsNullable { get; set; }

    public override string ParameterName
    {
        get => parameterName;
        set => parameterName = value ?? "";
    }

    public new byte Precision { get; set; }

    public new byte Scale { get; set; }

    /// <summary>
    /// No range check: a Size below -1 is kept here, whereas System.Data.OleDb throws
    /// ArgumentException for it.
    /// </summary>
    public override int Size { get; set; }

    public override string SourceColumn
    {
        get => sourceColumn;
        set => sourceColumn = value ?? "";
    }

    public override bool SourceColumnNullMapping { get; set; }

    public override DataRowVersion SourceVersion { get; set; } = DataRowVersion.Current;

    public override object Value { get; set; }

    public override void ResetDbType() => oleDbType = null;

    /// <summary>
    /// The clone shares the same Value object, whereas System.Data.OleDb clones a Value that
    /// implements ICloneable.
    /// </summary>
    public OleDbParameter Clone() => (OleDbParameter)MemberwiseClone();

    object ICloneable.Clone() => Clone();

    public override string ToString() => ParameterName;

    private static OleDbType InferType(object value) => value switch
    {
        null or DBNull => OleDbType.Empty,
        bool => OleDbType.Boolean,
        byte => OleDbType.UnsignedTinyInt,
        short => OleDbType.SmallInt,
        int => OleDbType.Integer,
        long => OleDbType.BigInt,
        float => OleDbType.Single,
        double => OleDbType.Double,
        decimal => OleDbType.Decimal,
        Guid => OleDbType.Guid,
        DateTime => OleDbType.DBTimeStamp,
        TimeSpan => OleDbType.DBTime,
        byte[] => OleDbType.VarBinary,
        char or string => OleDbType.VarWChar,
        _ => OleDbType.Variant
    };

    private static DbType ToDbType(OleDbType type) => type switch
    {
        OleDbType.Boolean => DbType.Boolean,
        OleDbType.TinyInt => DbType.SByte,
        OleDbType.UnsignedTinyInt => DbType.Byte,
        OleDbType.SmallInt => DbType.Int16,
        OleDbType.Integer => DbType.Int32,
        OleDbType.BigInt => DbType.Int64,
        OleDbType.Single => DbType.Single,
        OleDbType.Double => DbType.Double,
        OleDbType.Currency => DbType.Currency,
        OleDbType.Decimal or OleDbType.Numeric or OleDbType.VarNumeric => DbType.Decimal,
        OleDbType.Guid => DbType.Guid,
        OleDbType.Date or OleDbType.DBTimeStamp or OleDbType.Filetime => DbType.DateTime,
        OleDbType.DBDate => DbType.Date,
        OleDbType.DBTime => DbType.Time,
        OleDbType.Binary or OleDbType.VarBinary or OleDbType.LongVarBinary => DbType.Binary,
        OleDbType.Char or OleDbType.VarChar or OleDbType.LongVarChar => DbType.AnsiString,
        OleDbType.BSTR or OleDbType.WChar or OleDbType.VarWChar or OleDbType.LongVarWChar => DbType.String,
        _ => DbType.Object
    };

    private static OleDbType FromDbType(DbType type) => type switch
    {
        DbType.Boolean => OleDbType.Boolean,
        DbType.SByte => OleDbType.TinyInt,
        DbType.Byte => OleDbType.UnsignedTinyInt,
        DbType.Int16 => OleDbType.SmallInt,
        DbType.Int32 => OleDbType.Integer,
        DbType.Int64 => OleDbType.BigInt,
        DbType.Single => OleDbType.Single,
        DbType.Double => OleDbType.Double,
        DbType.Currency => OleDbType.Currency,
        DbType.Decimal or DbType.VarNumeric => OleDbType.Decimal,
        DbType.Guid => OleDbType.Guid,
        DbType.DateTime or DbType.DateTime2 => OleDbType.DBTimeStamp,
        DbType.Date => OleDbType.DBDate,
        DbType.Time => OleDbType.DBTime,
        DbType.Binary => OleDbType.VarBinary,
        DbType.AnsiString => OleDbType.VarChar,
        DbType.AnsiStringFixedLength => OleDbType.Char,
        DbType.String => OleDbType.VarWChar,
        DbType.StringFixedLength => OleDbType.WChar,
        _ => OleDbType.Variant
    };
}
