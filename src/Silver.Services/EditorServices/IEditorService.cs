using Silver.Application;
using Silver.Core;
using Silver.Models.EditModel;
using Silver.Models.EditModel.BasementCalls;
using Silver.Models.EditModel.BusinessEntity;
using Silver.Models.EditModel.BusinessEnitytList;
using Silver.Models.EditModel.Controller;
using Silver.Models.EditModel.Lookup;
using Silver.Models.EditModel.Solution;
using Silver.Models.EditModel.SilverBusinessEntity;
using Silver.Models.ViewModels;
using System.Collections.Generic;

namespace Silver.Services.EditorServices
{
    public interface IEditorService
    {
        /// <summary>
        /// Settable here, while ISilverControllerEditService exposes Errors with a getter only.
        /// </summary>
        Errors Errors { get; set; }

        /// <summary>
        /// It loads all the edited entities that was saved in the xmlDirectory that is contained in thge constructor of the Service. Also setups the directory to save the changes. 
        /// </summary>
        /// <param name="solution">the name of the silver application </param>
        void InitiateEntities(SilverSolution solution);

        /// <summary>
        /// The only ApplyChange overload that takes no SilverSolution argument.
        /// </summary>
        void ApplyChange(SASolutionEditModel solutionEditModel);

        /// <summary>
        /// C# picks the overload from the argument's compile-time type. An edit model held in a
        /// BaseEditModel variable binds here, even when its runtime type matches a more specific
        /// overload below.
        /// </summary>
        void ApplyChange(SilverSolution solution, BaseEditModel baseEditModel);

        void ApplyChange(SilverSolution solution, BaseEntityEditModel baseEntity);

        void ApplyChange(SilverSolution solution, BasementCallEditModel bCallEM);

        void ApplyChange(SilverSolution solution, BusinessControllerEditModel BCem);

        void ApplyChange(SilverSolution solution, BusinessEntityEditModel businessEntityEditModel);

        void ApplyChange(SilverSolution solution, BusinessEntityListEditModel businessEntityList);

        void ApplyChange(SilverSolution solution, LookUpEditModel lookUpEditModel);

        void ApplyChange(SilverSolution solution, SilverBusinessEntityEditModel sbeEm);

        /// <summary>
        /// From the instance of the BaseEnittyEditModel creates the BusinessControllerEditModel list of controller actions CRUD
        /// </summary>
        /// <param name="solution"></param>
        /// <param name="beem"></param>
        /// <param name="conString"></param>
        SilverActionResult CreateBusinessController(SilverSolution solution, BaseEntityEditModel beem, string conString);

        List<string> GetAllFormats(SilverSolution solution);

        List<SilverComboBoxModel> GetSchedulerViews();

        List<SilverComboBoxModel> GetSearchOperators();
        /// <summary>
        /// With no argument, C# binds to the parameterless overload above, because it prefers a
        /// candidate that needs no default filled in. This one is reached only when dataType is
        /// passed.
        /// </summary>
        List<SilverComboBoxModel> GetSearchOperators(string dataType=null);

        List<SilverComboBoxModel> GetExtendedSearchOperators();

        SilverApplicationEditModel GetSilverApplication();

        /// <summary>
        /// As with ApplyChange, the static type of the argument decides which of the two checks
        /// runs.
        /// </summary>
        bool IsPromotable(SilverSolution solution, BaseEntityEditModel baseEntity);
        bool IsPromotable(SilverSolution solution, BusinessEntityEditModel businessEntity);

        /// <summary>
        /// This method returns an instance of the BusinessEntity.Property based on the instance of the baseProperty
        /// </summary>
        /// <param name="solution"></param>
        /// <param name="baseEntity"></param>
        /// <param name="baseProperty"></param>
        /// <returns></returns>
        Silver.Models.EditModel.BusinessEntity.Property PromoteBasePropertyToBusinessProperty(SilverSolution solution, BaseEntityEditModel baseEntity, Silver.Models.EditModel.Property baseProperty);
        /// <summary>
        /// businessEntityListName is optional and defaults to null. The outcome comes back as a
        /// SilverActionResult rather than through an exception signature.
        /// </summary>
        SilverActionResult PromoteBaseToBusinessEntity(SilverSolution solution, BaseEntityEditModel BaseEntity, string newBusinessEntityName, string businessEntityListName = null);

        /// <summary>
        /// This method receives a BusinessEntityEditModel instance, and a  new controller name and creates the new BusinessControllerEditModel instance
        /// </summary>
        /// <param name="solution"></param>
        /// <param name="businessEntity"></param>
        /// <param name="businessControllerName"></param>
        SilverActionResult PromoteBusinessEntityToBusinessController(SilverSolution solution, BusinessEntityEditModel businessEntity, string businessControllerName);

        void ReloadEntities(SilverSolution solution);
        void SaveSolution(SilverSolution solution);

        /// <summary>
        /// Returns void, unlike the Promote methods, so no SilverActionResult reports how the clone
        /// went.
        /// </summary>
        void CloneBusinessEntity(SilverSolution solution, BusinessEntityEditModel be, CloneBusinessEntityInput cloneBusinessEntityIput);
        void LoadEntities(SilverSolution solution);
    }
}
