using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models.EditModel;

namespace Silver.BusinessControllers;

// A business controller of a solution: its main business entity, its lists and sub-controllers, and the reading
// and writing of its business data (the data layer is not part of this project yet).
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

    public void Create(IBusinessEntity businessEntity) => throw new NotImplementedException();

    public void Update(IBusinessEntity businessEntity, bool updateChildren, bool suppressValidation) =>
        throw new NotImplementedException();

    public void Delete(IBusinessEntity businessEntity) => throw new NotImplementedException();

    public void ExecuteExtendedMethod(string extendedMethodName, bool suppressValidation, SilverBusinessEntity sbe) =>
        throw new NotImplementedException();

    public IBusinessEntity InstantiateBusinessEntity(BusinessEntityConfiguration configuration, bool isNew) =>
        throw new NotImplementedException();

    public SilverBusinessEntity InstantiateSilverBusinessEntity(SilverBusinessEntityConfiguration configuration) =>
        throw new NotImplementedException();

    public SilverBusinessEntityList InstantiateSilverBusinessEntityList(BusinessEntityListConfiguration configuration) =>
        throw new NotImplementedException();
}
