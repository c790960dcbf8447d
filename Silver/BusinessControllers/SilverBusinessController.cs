using System.Reflection;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models.EditModel;

namespace Silver.BusinessControllers;

// A business controller of a solution: its main business entity, its lists and sub-controllers, and the reading
// and writing of its business data (in its store's table).
public class SilverBusinessController
{
    public BusinessControllerConfiguration Configuration { get; set; } = new();

    public SilverBusinessEntity MainBusinessEntity { get; set; }

    // The business objects (tables) behind the main entity's base entities.
    public List<BusinessObjectEditModel> BusinessObjects { get; set; } = new();

    public string BusinessEntityListName { get; set; }

    // The errors of the last Create, Update, Delete or extended method.
    public Errors Errors { get; set; } = new();

    public List<ExtendedMethod> ExtendedMethods { get; set; } = new();

    // Where the main entity's rows are kept.
    public BusinessEntityStore Store { get; set; }

    // Inserts the entity's values; a missing key is made: a new Guid, or one more than the highest number.
    public void Create(IBusinessEntity businessEntity)
    {
        BusinessEntityProperty key = businessEntity.KeyProperty;
        Run(() =>
        {
            if (key.Value == null || key.ValueToString.Length == 0)
            {
                string column = Store.Columns[key.Name];
                key.Value = key.Base.Mapping.DataType is "uniqueidentifier" or "guid"
                    ? Guid.NewGuid()
                    : Convert.ToInt64(BusinessEntityStore.Read(Store.ConnectionString, $"SELECT MAX({column}) AS LASTKEY FROM {Store.Table}")[0]["LASTKEY"] ?? 0L) + 1;
            }

            List<BusinessEntityProperty> values = businessEntity.Properties.Where(p => p.Value != null).ToList();
            BusinessEntityStore.Execute(Store.ConnectionString,
                $"INSERT INTO {Store.Table} ({string.Join(", ", values.Select(p => Store.Columns[p.Name]))}) " +
                $"VALUES ({string.Join(", ", values.Select(_ => "?"))})", values.Select(p => p.Value).ToArray());
            businessEntity.EditMode = EditModes.Modify;
        });
    }

    public void Update(IBusinessEntity businessEntity, bool updateChildren, bool suppressValidation)
    {
        List<BusinessEntityProperty> values = businessEntity.Properties.Where(p => !p.PrimaryKey).ToList();
        Run(() => Found(BusinessEntityStore.Execute(Store.ConnectionString,
            $"UPDATE {Store.Table} SET {string.Join(", ", values.Select(p => Store.Columns[p.Name] + " = ?"))} " +
            $"WHERE {Store.Columns[businessEntity.KeyProperty.Name]} = ?",
            values.Select(p => p.Value).Append(businessEntity.KeyProperty.Value).ToArray()), businessEntity));
    }

    public void Delete(IBusinessEntity businessEntity) =>
        Run(() => Found(BusinessEntityStore.Execute(Store.ConnectionString,
            $"DELETE FROM {Store.Table} WHERE {Store.Columns[businessEntity.KeyProperty.Name]} = ?",
            businessEntity.KeyProperty.Value), businessEntity));

    // Calls the static .NET method of the extended method with the entity; the text it returns is added to the method's
    // AccumulatedUIMessage, what it throws to Errors.
    public void ExecuteExtendedMethod(string extendedMethodName, bool suppressValidation, SilverBusinessEntity sbe)
    {
        Errors.Clear();
        ExtendedMethod method = ExtendedMethods.Find(m => m.Name == extendedMethodName);
        MethodInfo target = method == null ? null : Type.GetType(method.Type)?.GetMethod(method.Method, BindingFlags.Public | BindingFlags.Static);
        if (target == null)
        {
            Errors.Add(new Error($"{Configuration.Name} has no extended method {extendedMethodName}."));
            return;
        }

        try
        {
            method.AccumulatedUIMessage += target.Invoke(null, [sbe]) as string;
        }
        catch (TargetInvocationException e)
        {
            Errors.Add(new Error(e.InnerException?.Message ?? e.Message));
        }
    }

    // An entity of the main business entity, without values.
    public IBusinessEntity InstantiateBusinessEntity(BusinessEntityConfiguration configuration, bool isNew)
    {
        BusinessEntity entity = Store.NewEntity(MainBusinessEntity.Data);
        entity.EditMode = isNew ? EditModes.New : EditModes.Modify;
        return entity;
    }

    public SilverBusinessEntity InstantiateSilverBusinessEntity(SilverBusinessEntityConfiguration configuration) =>
        new() { Name = MainBusinessEntity.Name, Configuration = configuration, Store = Store };

    public SilverBusinessEntityList InstantiateSilverBusinessEntityList(BusinessEntityListConfiguration configuration) =>
        new() { Configuration = configuration };

    // Errors of the database become the controller's Errors.
    private void Run(Action action)
    {
        Errors.Clear();
        try
        {
            action();
        }
        catch (System.Data.Common.DbException e)
        {
            Errors.Add(new Error(e.Message));
        }
    }

    private void Found(int rows, IBusinessEntity businessEntity)
    {
        if (rows == 0)
        {
            Errors.Add(new Error($"{businessEntity.Configuration.Name} {businessEntity.KeyProperty.ValueToString} was not found."));
        }
    }
}
