/*
 * Edits the XML configuration that defines a solution's entities, lists, lookups, basement calls,
 * controllers and the solution itself, and keeps each sub-service's in-memory model list in step
 * with it. Each edit model is serialized to an XML fragment with MySerializer, then replaces the
 * element with the same name attribute, or is appended under its parent section. The promote and
 * clone operations create several related models in a fixed order: business entity lists before
 * their entity, a silver business entity before its controller, and cloned cards and grid layouts
 * before the solution configurations are saved. Constructor event hooks clear dependent caches
 * whenever one sub-service reports a change.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Xml;
using System.Xml.Serialization;
using Silver.Application;
using Silver.Core;
using Silver.Models;
using Silver.Models.EditModel;
using Silver.Models.ViewModels;
using System.Linq;
using System.Linq.Expressions;
using System.Text.Json;
using Microsoft.Extensions.DependencyInjection;
using Silver.Models.EditModel.BasementCalls;
using Silver.Models.EditModel.BusinessEntity;
using Silver.Models.EditModel.BusinessEnitytList;
using Newtonsoft.Json;
using Silver.Configuration;
using Silver.Configuration.Authorizations;
using Silver.Constants;
using Silver.Extensions;
using Silver.Models.Authorizations;
using Silver.Security;
using Silver.Models.EditModel.Lookup;
using Silver.Models.EditModel.Controller;
using Silver.Models.EditModel.SilverBusinessEntity;
using Silver.Models.EditModel.Solution;
using Silver.Models.Template;
using EditorService = Silver.Services.EditorServices.EditorService;
using BusinessEntity = Silver.Models.EditModel.BusinessEntity;
using SilverBusinessEntity = Silver.Models.EditModel.SilverBusinessEntity;
using System.IO;
using System.Text;
using System.Data;
using Silver.Models.Dashboard.Grid;

namespace Silver.Services.EditorServices
{
    public class EditorService : BaseEditorService,IEditorService
    {
        /// <summary>
        /// Set by InitiateEntities on its first call. It is not keyed by solution, so only the
        /// first call on this instance reloads entities.
        /// </summary>
        private bool isInitiated = false;
        /// <summary>
        /// Sub-services that own the cached model lists; after each write this class adds new
        /// models to the list the matching service returns.
        /// </summary>
        private readonly IBaseEntityEditService baseEntityEditService;
        private readonly IBusinessEntityEditService businessEntityEditService;
        private readonly ISilverControllerEditService silverControllerEditService;
        private readonly IBasementCallEditService basementCallEditService;
        private readonly IBusinessEntityListEditService businessEntityListEditService;
        private readonly ISilverBusinessEntityEditService silverBusinessEntityEditService;
        private readonly ILookupEditService lookupEditService;
        /// <summary>
        /// Serializer settings passed to every Clone call in CloneBusinessEntity.
        /// </summary>
        private readonly JsonSerializerSettings jsonSettings;
        /// <summary>
        /// Used only in CloneBusinessEntity to open a scope and resolve ISolutionService for the
        /// card and grid layout configurations.
        /// </summary>
        private readonly IServiceProvider serviceProvider;
        /// <summary>
        /// Replaced with a fresh instance at the start of each promote method, so it holds only the
        /// errors of the latest promotion.
        /// </summary>
        public  Silver.Core.Errors Errors { get; set; } = new();
        /// <summary>
        /// Wires cross-service cache invalidation before storing the remaining dependencies. The
        /// handlers capture the constructor parameters rather than the fields, so the order of the
        /// assignments does not affect them.
        /// </summary>
        public EditorService(IBaseEntityEditService baseEntityEditService,IBusinessEntityEditService businessEntityEditService, ISilverControllerEditService silverControllerEditService, IBasementCallEditService basementCallEditService, IBusinessEntityListEditService businessEntityListEditService, ISilverBusinessEntityEditService silverBusinessEntityEditService, ILookupEditService lookupEditService, JsonSerializerSettings jsonSettings,IServiceProvider serviceProvider)
        {
            this.baseEntityEditService = baseEntityEditService;
            this.businessEntityEditService = businessEntityEditService;
            this.silverControllerEditService = silverControllerEditService;
            this.basementCallEditService = basementCallEditService;
            this.businessEntityListEditService = businessEntityListEditService;
            this.silverBusinessEntityEditService = silverBusinessEntityEditService;

            // A change to a base entity clears the business entity cache, because business
            // entities embed their base entity's properties.
            this.baseEntityEditService.BusinessEntityAffected += (solution) =>
            {
                businessEntityEditService.CleanCache(solution);
            };
            // A business entity change clears both the base entity cache and the controller cache,
            // since both relate to business entities.
            this.businessEntityEditService.OnBaseEntityAffected += (solution) =>
            {
                baseEntityEditService.CleanCache(solution);
            };

            this.businessEntityEditService.OnBusinessControllerAffected+=(solution) =>
            {
                silverControllerEditService.CleanCache(solution);
            };

            // A controller change clears the caches of both entity kinds it relies on.
            this.silverControllerEditService.OnBusinessEntityAffected += (solution) =>
            {
                businessEntityEditService.CleanCache(solution);
            };
            this.silverControllerEditService.OnBaseEntityAffected += (solution) =>
            {
                baseEntityEditService.CleanCache(solution);
            };
            Console.WriteLine(GetType().Name + " Initialized...");
            this.lookupEditService = lookupEditService;
            this.jsonSettings = jsonSettings;
            this.serviceProvider = serviceProvider;
        }

        /// <summary>
        /// Builds the whole application edit model by round-tripping the live application
        /// XmlDocument through its outer XML string into XmlSerializer.
        /// </summary>
        public SilverApplicationEditModel GetSilverApplication()
        {
            try
            {
                
                // The live shared document is only read here; the deserialized model is a separate
                // object graph, so edits to it do not reach the document until written back.
                XmlDocument xmlDoc = SilverApplication.Instance.Configuration.ApplicationDocument; 
                XmlSerializer xmlSerializer = new XmlSerializer(typeof(SilverApplicationEditModel));
                using (TextReader reader = new StringReader(xmlDoc.OuterXml))
                {
                    return (SilverApplicationEditModel)xmlSerializer.Deserialize(reader);
                }
            }
            catch (Exception ex)
            {
                // Logs the message and rethrows with the original stack trace intact, so callers
                // still see the deserialization failure.
                Console.WriteLine(ex.Message);
                throw;
            }
        }

        /// <summary>
        /// Persists every in-memory change previously applied to the solution's configuration
        /// document; the ApplyChange methods alone only edit the document in memory.
        /// </summary>
        public void SaveSolution(SilverSolution solution)
        {
           solution.ConfigurationManager.SaveConfiguration();
        }

        /// <summary>
        /// Collects the value of every format attribute anywhere in the solution document.
        /// Duplicates are kept in document order: two elements with format="N2" give a list holding
        /// "N2" twice.
        /// </summary>
        public List<string> GetAllFormats(SilverSolution solution)
        {
            List<string> formatsUsed = new List<string>();
            XmlNodeList formatNodes = solution.ConfigurationManager.ConfigurationFile.SelectNodes("//*[@format]");
            if(formatNodes!=null)
            {
                foreach (XmlNode node in formatNodes)
                {
                    formatsUsed.Add(node.TryGetAttribute<string>("format"));
                }
            }

            return formatsUsed;
        }

        /// <summary>
        /// Version stamp for new entities and lists, formatted as eight date digits, a dot, then
        /// two hour digits (12-hour "hh"), two minute digits and two second digits.
        /// </summary>
        public static string EntityVersion()
        {
            return DateTime.Now.ToString("yyyyMMdd.hhmmss");
        }

        /// <summary>
        /// Dispatches a model of unknown runtime type to its typed overload, then resets its change
        /// tracker. A model that matches none of the cases writes nothing, but its tracker is still
        /// reset.
        /// </summary>
        public void ApplyChange(SilverSolution solution, BaseEditModel baseEditModel)
        {
            switch (baseEditModel)
            {
                case BaseEntityEditModel baseEntity:
                    ApplyChange(solution, baseEntity);
                    break;
                case BusinessEntity.BusinessEntityEditModel model:
                    ApplyChange(solution, model);
                    break;
                case BusinessControllerEditModel controller:
                    ApplyChange(solution, controller);
                    break;
                case LookUpEditModel look:
                    ApplyChange(solution, look);
                    break;
                case BasementCallEditModel call:
                    ApplyChange(solution, call);
                    break;
                case BusinessEntityListEditModel businessEntityList:
                    ApplyChange(solution, businessEntityList);
                    break;
                // The solution model takes the overload without a solution argument, because it
                // writes to the application document rather than to a solution file.
                case SASolutionEditModel solutionEditModel:
                    ApplyChange(solutionEditModel);
                    break;
            }
            // Reset happens only after the typed write returns; if that write throws, the tracked
            // changes stay pending.
            baseEditModel.ChangeTracker.Reset();
        }

        /// <summary>
        /// Clears every sub-service cache, then asks the silver business entity service for its
        /// list so the models are loaded again.
        /// </summary>
        public void ReloadEntities(SilverSolution solution)
        {
            CleanCachedEntities(solution);
            silverBusinessEntityEditService.GetList(solution);
        }

        private void ApplyChange(XmlDocument xmlDoc, string nodeString, string nodeName,string parentNodeName,string childNodeName)
        {


            // The first matching parent anywhere in the document is used, and only for the append
            // case.
            XmlNode parentNode = xmlDoc.SelectSingleNode("//" + parentNodeName);
            XmlNode detailsNode =
                xmlDoc.SelectSingleNode($"//{parentNodeName}/{childNodeName}[@name='{nodeName}']");
            XmlDocument newNodeDocument = new XmlDocument();
            // The fragment is parsed in a scratch document and imported, because XmlNode instances
            // cannot be moved between documents directly.
            newNodeDocument.LoadXml(nodeString);
            XmlNode importedNode = xmlDoc.ImportNode(newNodeDocument.DocumentElement, true);

            if (detailsNode != null)
            {
                // Replacing through detailsNode.ParentNode keeps the element at its original
                // position in the section.
                detailsNode.ParentNode.ReplaceChild(importedNode, detailsNode);
                Console.WriteLine(nodeString);
            }
            else
            {
                parentNode.InsertAfter(importedNode, parentNode.LastChild);
            }
        }

        /// <summary>
        /// Parses newNodeString into the given scratch document, imports the root into the solution
        /// document and swaps it in for oldNode under parentNode.
        /// </summary>
        private static void ReplaceNode(SilverSolution solution, XmlNode parentNode, XmlNode oldNode, string newNodeString,XmlDocument nodeDocument)
        {
            nodeDocument.LoadXml(newNodeString);
            XmlNode newNode = solution.ConfigurationManager.ConfigurationFile.ImportNode(nodeDocument.DocumentElement, true);
            parentNode.ReplaceChild(newNode,oldNode);
        }
        /// <summary>
        /// Nine operators for when no data type is known; each entry pairs display text with the
        /// operator code.
        /// </summary>
        public List<SilverComboBoxModel> GetSearchOperators()
        {
            List<SilverComboBoxModel> operators = new List<SilverComboBoxModel>();
            operators.Add(new SilverComboBoxModel("Equals","EQ"));
            operators.Add(new SilverComboBoxModel("Not Equals","NE"));
            operators.Add(new SilverComboBoxModel("> Greater than","GT"));
            operators.Add(new SilverComboBoxModel(">= Greater than or Equal","GE"));
            operators.Add(new SilverComboBoxModel("< Less than","LT"));
            operators.Add(new SilverComboBoxModel("<= Less than or Equal","LE"));
            operators.Add(new SilverComboBoxModel("Contains","Contains"));
            operators.Add(new SilverComboBoxModel("StartsWith","StartsWith"));
            operators.Add(new SilverComboBoxModel("EndsWith","EndsWith"));
            return operators;
        }

        /// <summary>
        /// Adds six more operators to a freshly built base list of nine, giving fifteen; each call
        /// builds a new list, so the additions never leak into GetSearchOperators.
        /// </summary>
        public List<SilverComboBoxModel> GetExtendedSearchOperators()
        {
            var operators = GetSearchOperators();
            operators.Add(new SilverComboBoxModel("Not Contain","NotContains"));
            operators.Add(new SilverComboBoxModel("Is Null","IsNull"));
            operators.Add(new SilverComboBoxModel("In Not Null","IsNotNull"));

            operators.Add(new SilverComboBoxModel("In-Lookup","In"));
            operators.Add(new SilverComboBoxModel("Between (specify comma separated)","BETWEEN"));
            operators.Add(new SilverComboBoxModel("Not between (specify comma separated)","NOTBETWEEN"));
            return operators;
        }

        /// <summary>
        /// Chooses operators by data type, compared case-insensitively. "string" yields EQ, NE,
        /// Contains, NotContains, StartsWith, EndsWith, In, IsNull and IsNotNull; "int" yields EQ,
        /// NE, In, IsNull, IsNotNull, GT, GE, LT, LE, BETWEEN and NOTBETWEEN; "bool" yields only EQ
        /// and NE.
        /// </summary>
        public List<SilverComboBoxModel> GetSearchOperators(string dataType=null)
        {
            List<SilverComboBoxModel> operators =new List<SilverComboBoxModel>();
            // A null type falls back to the nine-item untyped list, so a caller gets StartsWith
            // even without a string type.
            if (dataType == null)
            {
                return GetSearchOperators();
            }
            
            operators.Add(new SilverComboBoxModel("Equals","EQ"));
            operators.Add(new SilverComboBoxModel("Not Equals","NE"));
           
            if (dataType.ToLower() == "string")
            {
                operators.Add(new SilverComboBoxModel("Contains","Contains"));
                operators.Add(new SilverComboBoxModel("Not Contain","NotContains"));
                operators.Add(new SilverComboBoxModel("StartsWith","StartsWith"));
                operators.Add(new SilverComboBoxModel("EndsWith","EndsWith"));

            }

            // Booleans get neither lookup membership nor null tests. Any other type, including
            // unrecognised ones such as "guid", gets In, IsNull and IsNotNull.
            if (dataType.ToLower() != "bool" && dataType.ToLower() != "boolean")
            {
                operators.Add(new SilverComboBoxModel("In-Lookup","In"));
                
                operators.Add(new SilverComboBoxModel("Is Null","IsNull"));
                operators.Add(new SilverComboBoxModel("In Not Null","IsNotNull"));

            }
            // Despite the name, the array also holds the numeric types; every type listed gets the
            // ordering and range operators.
            string[] dates = new[] {"int","float","double","datetime","date","time"};
            if (dates.Contains(dataType.ToLower())){
                operators.Add(new SilverComboBoxModel("> Greater than","GT"));
                operators.Add(new SilverComboBoxModel(">= Greater than or Equal","GE"));
                operators.Add(new SilverComboBoxModel("< Less than","LT"));
                operators.Add(new SilverComboBoxModel("<= Less than or Equal","LE"));
                operators.Add(new SilverComboBoxModel("Between (specify comma separated)","BETWEEN"));
                operators.Add(new SilverComboBoxModel("Not between (specify comma separated)","NOTBETWEEN"));
            }
            return operators;
        }

        /// <summary>
        /// Converts each scheduler date view option into a combo item, with the option's value as
        /// display text and its key as the stored value.
        /// </summary>
        public List<SilverComboBoxModel> GetSchedulerViews()
        {
            var views = new List<SilverComboBoxModel>();
            foreach (var view in SilverOptions.SchedulerDateViewOptions)
            {
                views.Add(new SilverComboBoxModel(view.Value,view.Key));
            }
            return views;
        }
        
        #region ApplyChangeMethods


        /// <summary>
        /// Writes a base entity in two steps: first a BusinessObject node with the same name,
        /// version and domain, then the base entity node itself. Newly added columns are finalised
        /// before serializing, and the model joins the cached base entity list if no entry has its
        /// name.
        /// </summary>
        public void ApplyChange(SilverSolution solution, BaseEntityEditModel baseEntity)
        {
            var bo = new BusinessObjectEditModel
            {
                Name = baseEntity.BusinessObjectName,
                Version = baseEntity.Version,
                _Domain = baseEntity._Domain
            };
            // The business object gets an empty OleDB or OData domain element only when the base
            // entity uses that domain kind.
            if(baseEntity.Domain.OleDB!=null)
                bo.Domain.OleDB=new BOOledb();
                
            if(baseEntity.Domain.OData!=null)
                bo.Domain.OData = new BOOData();
            ApplyChange(solution,bo);
            var isNew = baseEntity.IsNewBaseEntity || baseEntity.Properties.HasNewColumn;
           
            // Only properties flagged as new database columns are touched; every other property is
            // serialized as it stands.
            foreach (var property in baseEntity.Properties.Property.Where(x => x.DbColumnInfo!=null && x.DbColumnInfo.IsNewColumn))
            {
                // A new column's database column name is taken from the property name.
                property.Domain.OleDB.DataColumnName = property.BaseEntityPropertyName;
                // A label still holding the "newProperty" placeholder is replaced by the property
                // name; any label the user changed is kept.
                if (property.Label.LabelText.Contains("newProperty"))
                {
                    property.Label.LabelText = property.BaseEntityPropertyName;
                }
                // Clearing the new-column and new-entity flags before serializing keeps the
                // written node and the cached model in the same state, so the next save does not
                // treat these columns as new again.
                property.DbColumnInfo.IsNewColumn = false;
            }
            baseEntity.IsNewBaseEntity = false;
            var serialisedBaseEntity = MySerializer<BaseEntityEditModel>.Serialize(baseEntity);
            // Writes through the base class into the "BaseEntities" section, matching on the
            // entity name.
            base.ApplyChange(solution,serialisedBaseEntity,baseEntity.Name,"BaseEntities","BaseEntity");
            // Adds the model only when no cached entry has its name, so re-saving an existing
            // entity does not add a second copy.
            var baseLists = baseEntityEditService.GetBaseEntityList(solution);
            if (!(baseLists.Any(x => x.Name == baseEntity.Name)))
            {
                baseLists.Add(baseEntity);
            }
        }

        /// <summary>
        /// Writes the business object into the "BusinessObjects" section by name. Unlike the other
        /// typed writers, it updates no cached list.
        /// </summary>
        public void ApplyChange(SilverSolution solution, BusinessObjectEditModel businessObject)
        {
            var serialisedBaseEntity = MySerializer<BusinessObjectEditModel>.Serialize(businessObject);
            ApplyChange(solution,serialisedBaseEntity,businessObject.Name,"BusinessObjects","BusinessObject");
           
        }

        /// <summary>
        /// Writes the business entity into "BusinessEntities" and adds it to the cached list if its
        /// name is new.
        /// </summary>
        public void ApplyChange(SilverSolution solution, BusinessEntityEditModel businessEntityEditModel)
        {
            var serialisedBSE = MySerializer<BusinessEntityEditModel>.Serialize(businessEntityEditModel);
            ApplyChange(solution,serialisedBSE,businessEntityEditModel.Name,"BusinessEntities","BusinessEntity");
            var bseModels = businessEntityEditService.GetList(solution);
            if (!(bseModels.Any(x => x.Name == businessEntityEditModel.Name)))
            {
                bseModels.Add(businessEntityEditModel);
            }
        }

        public void ApplyChange(SilverSolution solution, SilverBusinessEntityEditModel sbeEm)
        {
            var serializedModel = MySerializer<SilverBusinessEntityEditModel>.Serialize(sbeEm);
            // The parent path is nested, so silver business entities are looked up only under
            // SilverConfiguration/SilverBusinessEntities.
            ApplyChange(solution, serializedModel, sbeEm.Name, "SilverConfiguration/SilverBusinessEntities", "SilverBusinessEntity");
            var sbeModels = silverBusinessEntityEditService.GetList(solution);
            if (!(sbeModels.Any(x => x.Name == sbeEm.Name)))
            {
                sbeModels.Add(sbeEm);
            }
        }

        /// <summary>
        /// Writes a lookup into "LookUps" and adds it to the lookup service's list if its name is
        /// new.
        /// </summary>
        public void ApplyChange(SilverSolution solution, LookUpEditModel lookUpEditModel)
        {
            var serialisedModel = MySerializer<LookUpEditModel>.Serialize(lookUpEditModel);
            ApplyChange(solution,serialisedModel,lookUpEditModel.Name,"LookUps","LookUp");
            var looks = lookupEditService.GetLookups(solution);
            if (!(looks.Any(x => x.Name == lookUpEditModel.Name)))
            {
                looks.Add(lookUpEditModel);
            }
        }

        /// <summary>
        /// Writes a basement call into "BasementCalls" and adds it to the basement call list if its
        /// name is new.
        /// </summary>
        public void ApplyChange(SilverSolution solution, BasementCallEditModel bCallEM)
        {
             var serializedBasementCall = MySerializer<BasementCallEditModel>.Serialize(bCallEM);
             ApplyChange(solution,serializedBasementCall,bCallEM.Name,"BasementCalls","BasementCall");
            // The second argument is passed as false in every call in this class; its meaning
            // belongs to the basement call service.
            var bCalls = basementCallEditService.GetList(solution, false);
            if (!(bCalls.Any(x => x.Name == bCallEM.Name)))
            {
                bCalls.Add(bCallEM);
            }
        }
        

        /// <summary>
        /// Writes a controller and, first, its attached silver business entity, so the entity node
        /// exists before the controller that refers to it.
        /// </summary>
        public void ApplyChange(SilverSolution solution, BusinessControllerEditModel BCem)
        {

            // A controller with no attached silver business entity model writes only the
            // controller node.
            if (BCem.SilverBusinessEntity!=null)
            {
                ApplyChange(solution, BCem.SilverBusinessEntity);
            }

            var serialisedBSE = MySerializer<BusinessControllerEditModel>.Serialize(BCem);
            ApplyChange(solution, serialisedBSE, BCem.Name, "BusinessControllers", "BusinessController");
            var bControllers = silverControllerEditService.GetControllersList(solution);
            if (!(bControllers.Any(x => x.Name == BCem.Name)))
            {
                bControllers.Add(BCem);
            }

        }

        /// <summary>
        /// Writes a business entity list, applying a rename in place. The existing node is found by
        /// the current Name, and only then is Name replaced by EditedName. A new list is placed
        /// after the last list of the same business entity, so lists stay grouped per entity.
        /// </summary>
        public void ApplyChange(SilverSolution solution,BusinessEntityListEditModel businessEntityList)
        {
            var detailsNode =
                solution.ConfigurationManager.ConfigurationFile.SelectSingleNode("//BusinessEntityLists/BusinessEntityList[@name='" + businessEntityList.Name + "']");
            
            businessEntityList.Name = businessEntityList.EditedName;
            XmlDocument newNodeDocument = new XmlDocument();
            var nodeString = MySerializer<BusinessEntityListEditModel>.Serialize(businessEntityList);
            if (detailsNode != null)
            {
                ReplaceNode(solution,detailsNode.ParentNode,detailsNode,nodeString,newNodeDocument);
            }
            else
            {
                // New lists are inserted under the first BusinessEntityLists element in the
                // document.
                var appListNode = solution.ConfigurationManager.ConfigurationFile.SelectSingleNode("//BusinessEntityLists");
                // "[last()]" applied to the whole parenthesised node set selects the final list
                // for this business entity across the section, not the last child of each parent.
                var parentBSENode =
                    solution.ConfigurationManager.ConfigurationFile.SelectSingleNode("(//BusinessEntityLists/BusinessEntityList[@businessEntityName='" + businessEntityList.BusinessEntityName + "'])[last()]");
                XmlDocument doc = new XmlDocument();
                doc.LoadXml(nodeString);
                XmlNode importedNode = solution.ConfigurationManager.ConfigurationFile.ImportNode(doc.DocumentElement, true);

                // Without an existing list for the entity, the new list goes to the end of the
                // section. For example, with lists A_List and B_List present, a second list for A
                // lands directly after A_List.
                if (parentBSENode == null)
                {
                    appListNode.InsertAfter(importedNode, appListNode.LastChild);
                }
                else
                {
                    appListNode.InsertAfter(importedNode, parentBSENode);
                }
            }
            // The cache check uses the new name, so a renamed model that is already in the list is
            // not added twice.
            var models = businessEntityListEditService.GetList(solution);
            if (!(models.Any(x => x.Name == businessEntityList.Name)))
            {
                models.Add(businessEntityList);
            }
        }

        #endregion
        /// <summary>
        /// Builds a business entity property from a base property. It copies the name and label,
        /// adds a repository domain entry for the two repository domains, and applies conventions
        /// keyed on the lower-cased property name and data type: search and list columns, audit
        /// columns, primary key hiding and boolean default values.
        /// </summary>
        public BusinessEntity.Property PromoteBasePropertyToBusinessProperty(SilverSolution solution, BaseEntityEditModel baseEntity,Models.EditModel.Property baseProperty)
        {
            BusinessEntity.Property bProperty = new BusinessEntity.Property();
            var propertyName = baseProperty.BaseEntityPropertyName.ToLower();
            var dType = baseProperty.DataType.ToLower();
            bProperty.Label = new BusinessEntity.Label();
            bProperty.Input = new BusinessEntity.Input();
            bProperty.Domain = new BusinessEntity.Domain();
            bProperty.Label.LabelText = baseProperty.Label.LabelText;
            bProperty.BaseEntityPropertyName = baseProperty.BaseEntityPropertyName;
            bProperty.Name = baseProperty.BaseEntityPropertyName;
            // Only "ESCRepository" and "ESERepository" domains produce a domain entry, each with
            // TermID "0"; other domains leave the property's Domain empty.
            switch (baseEntity._Domain)
            {
                case "ESCRepository":
                    bProperty.Domain.ESCRepository = new BusinessEntity.ESCRepository();
                    bProperty.Domain.ESCRepository.TermID = "0"; 
                break;
                
                case "ESERepository":
                    bProperty.Domain.ESERepository = new BusinessEntity.ESERepository();
                    bProperty.Domain.ESERepository.TermID = "0"; 
                    break;
            }
            // Code, description, name and fullname columns become both search fields and list
            // columns.
            if (propertyName == "code" || propertyName == "description" || propertyName == "name" || propertyName == "fullname")
            {
                bProperty.Search = new BusinessEntity.Search();
                bProperty.Search.SearchField = "true";
                bProperty.List = new BusinessEntity.List();
                bProperty.List.ListColumnField = "true";
            }
            // Audit columns: createdby and modifiedby of any type, and created or modified only
            // when typed date or datetime. A "created" column typed string is left as a normal
            // property.
            if (propertyName == "createdby" || propertyName == "modifiedby"  || (((propertyName == "created") || (propertyName == "modified")) && (dType =="date" || dType == "datetime")))
            {
                
                // The initial 10 is always overwritten by the switch. created → 100, createdby →
                // 101, modified → 102, and anything else reaching here (modifiedby) → 103, so
                // audit columns sort after ordinary ones.
                var ordinal = 10;
                switch (propertyName)
                {
                    case "created":  ordinal = 100;
                        break;
                    case "createdby":  ordinal = 101;
                        break;
                    case "modified":  ordinal = 102;
                        break;
                    default:
                        ordinal = 103;
                        break;
                }
                bProperty.OrdinalPosition = ordinal;
                bProperty.UiPriority = 4;
                bProperty.Input.ReadOnly = "true";
                bProperty.Input.ShowOnAddNew = false;
                bProperty.Input.ShowOnUpdate = false;
                // Only the two timestamp columns get a system date-time source; the "by" columns
                // get no source here.
                if (propertyName == "created" || propertyName == "modified")
                {
                     // The raw function reference is the fallback when no basement call wraps that
                     // function. If one exists, its name is used instead, for example
                     // "BasementCall:Now".
                     var basementCallIdentifier = "Basement:EssenceTools.SystemDateTime()";
                     var basementCalls = basementCallEditService.GetList(solution, false);
                     var basementCallModel = basementCalls.FirstOrDefault(x => x.Function == basementCallIdentifier);
                    if (basementCallModel != null)
                    {
                        basementCallIdentifier = "BasementCall:"+basementCallModel.Name;
                    }
                    bProperty.Source = new BusinessEntity.Source();
                    bProperty.Source.Identifier = basementCallIdentifier;
                    bProperty.Source.OnAddNew = true;
                    // Both timestamps are filled on add new, but only "modified" is refreshed on
                    // update.
                    bProperty.Source.OnUpdate = propertyName == "modified";
                    bProperty.Source.IsSignature = false;
                }
            }
            
            // Primary keys are hidden and kept out of both the add-new and the update forms.
            if (baseProperty.PrimaryKey)
            {
                bProperty.HideFromUI = "true";
                bProperty.Input.ShowOnAddNew = false;
                bProperty.Input.ShowOnUpdate = false;
            }

            // A boolean-treated column with a false value defaults to that constant on add new
            // only. This replaces any source set earlier, including the timestamp source.
            if (baseProperty.TreatAsBoolean)
            {
                if (baseProperty.BooleanFalseValue != null)
                {
                    bProperty.Source = new BusinessEntity.Source();
                    // For BooleanFalseValue "N", the identifier is "Constant:N".
                    bProperty.Source.Identifier = "Constant:" + baseProperty.BooleanFalseValue;
                    bProperty.Source.OnAddNew = true;
                    bProperty.Source.OnUpdate = false;
                    bProperty.Source.IsSignature = false;
                }
            }
            
            return bProperty;
        }

        /// <summary>
        /// Creates a single-entity business entity over one base entity and, unless a list with the
        /// chosen name already exists, a business entity list for it. The list is written before
        /// the entity. It fails without writing anything when the entity name is already taken.
        /// </summary>
        public SilverActionResult PromoteBaseToBusinessEntity(SilverSolution solution, BaseEntityEditModel BaseEntity, string newBusinessEntityName,string? businessEntityListName=null)
        {
            //This function belown determines most of the BE structre
            Errors = new Errors();
            // The cached list is checked by exact, case-sensitive name.
            var bses = businessEntityEditService.GetList(solution);

            if (bses.Any(x => x.Name == newBusinessEntityName))
            {
                Error err = new Error("BusinessEntity named [" + newBusinessEntityName + "] already exists");
                Errors.Add(err);
                return new SilverActionResult(SilverActionResult.SilverActionsResults.Failed, Errors,
                    "BusinessEntity of " + newBusinessEntityName + " already exists!.");
            }
            
           BusinessEntityEditModel be = new BusinessEntityEditModel();
           be.Name = be.UiName= newBusinessEntityName;
           // The new entity inherits its domain from the base entity and gets a fresh timestamp
           // version.
           be.Domain = BaseEntity._Domain;
           be.Version = EntityVersion();
           be.Composition = "SingleEntity";
           // Added to the cached list before it is written, so the later ApplyChange finds its
           // name and does not add it again.
           bses.Add(be);
           // The one base entity is marked "Main" and records the base entity's name, domain and
           // version.
           be.BaseEntity = new ObservableCollection<Models.EditModel.BusinessEntity.BaseEntity>();
           be.BaseEntity.Add(new Models.EditModel.BusinessEntity.BaseEntity()
           {
               Behaviour = "Main",
               Name = BaseEntity.Name,
               Domain = BaseEntity._Domain,
               Version = BaseEntity.Version
           });

           // Each base property is converted with the naming conventions of
           // PromoteBasePropertyToBusinessProperty, keeping the base property order.
           be.BaseEntity.FirstOrDefault().Property= new ObservableCollection<BusinessEntity.Property>();
           foreach (var baseEntityProperty in BaseEntity.Properties.Property)
           {
              var newProperty = PromoteBasePropertyToBusinessProperty(solution, BaseEntity, baseEntityProperty);
              be.BaseEntity.FirstOrDefault().Property.Add(newProperty);
           }

           // Default list name: "Customer" becomes "Customer_List".
           if (businessEntityListName ==null)
           {
               businessEntityListName = newBusinessEntityName + "_List";
           }

           var blists = businessEntityListEditService.GetList(solution);

           
            // An existing list with that name is reused as is, and no new list is written.
            if (!blists.Any(x => x.Name == businessEntityListName))
            {
                BusinessEntityListEditModel bList = new BusinessEntityListEditModel{

                    BusinessEntity = be,
                };
                bList.Name = businessEntityListName;
                bList.Version = EntityVersion();
                bList.BusinessEntityName = newBusinessEntityName;
                blists.Add(bList);
                
                
                // Writes the list node, then clears the list cache so the next GetList reloads
                // from the document.
                ApplyChange(solution,bList);
                businessEntityListEditService.CleanCache(solution);
                blists = businessEntityListEditService.GetList(solution);
                
            }
            // Deferred LINQ query over the cached entity list. It is evaluated each time it is
            // enumerated, so later additions to that list show up in it.
            BaseEntity.BusinessEntities = bses.Where(x => x.BaseEntity.Any(a => a.Name == BaseEntity.Name));
            be.BaseEntities=new List<BaseEntityEditModel>{BaseEntity};
            // The entity itself is written last, after any list that names it.
            ApplyChange(solution,be);
            businessEntityListEditService.CleanCache(solution);
            bses = businessEntityEditService.GetList(solution);

            
            return new SilverActionResult(SilverActionResult.SilverActionsResults.Success, Errors,
                $"BusinessEntity: {newBusinessEntityName} base on BaseEntity: {BaseEntity.Name} created SuccessFully");
        }

        /// <summary>
        /// Turns a business entity into a controller, with a silver business entity that has the
        /// entity's own name. It needs the controller name to be free, at least one list for the
        /// entity, and the silver business entity name to be free. It writes the silver business
        /// entity and then the controller.
        /// </summary>
        public SilverActionResult PromoteBusinessEntityToBusinessController(SilverSolution solution,BusinessEntityEditModel businessEntity,string businessControllerName)
        {
            Errors = new Errors();
            // Controller names are checked in the controller service's cached list.
            var bControllers = silverControllerEditService.GetControllersList(solution);
            if (bControllers.Any(x => x.Name == businessControllerName))
            {
                string message = "Business Controller with name: "+businessControllerName+" already exists!";
                Error err = new Error(message);
                Errors.Add(err);
                return new SilverActionResult(SilverActionResult.SilverActionsResults.Failed,Errors=Errors,message);
            }
            
            BusinessControllerEditModel bController = new BusinessControllerEditModel();
            bController.Name = businessControllerName;

            bController.Description = "Auto promoted from BusinessEntity ["+businessEntity.Name+"]";
            bController.Group = "AutoPromoted";
            //find the BusinessList for the Business Entity
            var businessLists = businessEntityListEditService.GetList(solution);

            // When several lists belong to the entity, the first one in the cached list becomes
            // the main list.
            var businessList =businessLists.FirstOrDefault(x => x.BusinessEntityName == businessEntity.Name);
            if (businessList != null)
            {
                var sbes = silverBusinessEntityEditService.GetList(solution);
                // The silver business entity takes the business entity's name, so an entity can be
                // promoted this way only once.
                if (!sbes.Any(x => x.Name == businessEntity.Name))
                {
                    // The main list and its base list both point to the chosen business entity
                    // list.
                    SilverBusinessEntityEditModel sbe = new SilverBusinessEntityEditModel();
                    sbe.Name = businessEntity.Name;
                    sbe.BusinessEntityName = businessEntity.Name;
                    sbe.SilverBusinessEntityListName = businessList.Name;
                    sbe.MainList = new SilverBusinessEntity.MainList();
                    sbe.MainList.BusinessEntityList = new SilverBusinessEntity.BusinessEntityList();
                    sbe.MainList.BusinessEntityList.Name = businessList.Name;
                    sbe.MainList.BusinessEntityList.BaseListName = businessList.Name;
                    
                    sbe.BusinessEntity = businessEntity;
                    sbe.BusinessEntityList = businessList;
                    sbes.Add(sbe);
                    bController.SilverBusinessEntities=new SilverBusinessEntities();
                    bController.SilverBusinessEntities.SilverBusinessEntity = new Models.EditModel.Controller.SilverBusinessEntity();
                    bController.SilverBusinessEntities.SilverBusinessEntity.Name = businessEntity.Name;
                    bController.SilverBusinessEntities.SilverBusinessEntity.Behaviour = "Main";
                    // Attaching the model makes the controller's ApplyChange write this silver
                    // business entity again; replace-by-name keeps a single node.
                    bController.SilverBusinessEntity = sbe;
                    bControllers.Add(bController);
                    // Writes the silver business entity before the controller, so the controller's
                    // reference resolves.
                    ApplyChange(solution,sbe);
                    ApplyChange(solution,bController);
                    return new SilverActionResult(SilverActionResult.SilverActionsResults.Success,Errors,
                        "Creation of Business Controller "+bController.Name+" succeded!");
                }
                else
                {
                    return new SilverActionResult(SilverActionResult.SilverActionsResults.Failed, 
                        Errors, "SilverBusinessEntityName "+ businessEntity.Name +" is already in use");
                }
                    
            }
            else
            {
                string message = "BusinessEntity "+businessEntity.Name+" does not have any configured BusinessEntityLists, promotion not possible";
                Error err = new Error(message);
                Errors.Add(err);
                return new SilverActionResult(SilverActionResult.SilverActionsResults.Failed,Errors,message);
            }
        }

        /// <summary>
        /// A business entity can be promoted to a controller only when at least one business entity
        /// list names it.
        /// </summary>
        public bool IsPromotable(SilverSolution solution, BusinessEntity.BusinessEntityEditModel businessEntity)
        {
            var businessLists = businessEntityListEditService.GetList(solution);
            return businessLists.Any(x => x.BusinessEntityName == businessEntity.Name);

        }

        /// <summary>
        /// A base entity can be promoted only when at least one of its properties is a primary key.
        /// </summary>
        public bool IsPromotable(SilverSolution solution, BaseEntityEditModel baseEntity)
        {
            return baseEntity.Properties.Property.Any(x => x.PrimaryKey);
        }

        /// <summary>
        /// Chains both promotions: base entity to business entity, then business entity to
        /// controller. ControllerName is used as the name of both the entity and the controller,
        /// and ControllerListName is used for the list, with null falling back to
        /// "&lt;name&gt;_List". The first failing step's result is returned as is.
        /// </summary>
        public SilverActionResult CreateBusinessController(SilverSolution solution,
            BaseEntityEditModel beem, string conString)
        {
            Console.WriteLine("CreateBusinessController");
            // The key is derived from the solution's configuration ID.
            var decryptor = new Decryptor(SecurityUtils.GenerateKey(solution.Configuration.ID, 1));
            decryptor.Decrypt(conString);
            var baseResult = PromoteBaseToBusinessEntity(solution,beem,
                beem.ControllerName,beem.ControllerListName);
            if (baseResult.Result == SilverActionResult.SilverActionsResults.Success)
            {
                // The new entity is looked up again by name in the cached list, which the first
                // promotion has just added to.
                var bses = businessEntityEditService.GetList(solution);
                var bse = bses.FirstOrDefault(x => x.Name == beem.ControllerName);
                var result = PromoteBusinessEntityToBusinessController(solution,bse,beem.ControllerName);
                if (result.Result == SilverActionResult.SilverActionsResults.Success)
                {
                    return new SilverActionResult(SilverActionResult.SilverActionsResults.Success,
                        Errors,"Business Controller "+beem.Name+" created successfully!");
                }
                else
                {
                    return result;
                }
            }
            else
            {
                return baseResult;
            }
        }
        /// <summary>
        /// Validates authorization profiles and domain references, then writes the solution element
        /// into the shared application document and saves it. If the save reports new errors, the
        /// in-memory document is restored and the call throws. Only after a successful save is the
        /// live solution's domain list rebuilt and the model's changes accepted.
        /// </summary>
        public void ApplyChange(SASolutionEditModel solutionEditModel)
        {
            // Any profile validation error aborts the call before anything is written; all
            // messages are joined, one per line.
            var authorizationValidationErrors = AuthorizationProfileValidation.Validate(solutionEditModel.Authorizations);
            if (authorizationValidationErrors.Count > 0)
            {
                throw new ArgumentException(string.Join(Environment.NewLine, authorizationValidationErrors));
            }

            // Null-conditional access leaves these null when no domain section exists, and the
            // loops below are then skipped.
            var oDataDomains = solutionEditModel.Domains?.ODataDomains?.OData;
            var exactOnlineDomains = solutionEditModel.Domains?.ExactOnlineDomains?.ExactOnline;

            if (oDataDomains != null)
            {
                foreach (var domain in oDataDomains)
                {
                    // An OData domain without a profile ID passes. One with a profile ID must
                    // match an existing profile, and a missing Authorizations section counts as no
                    // match.
                    if (!string.IsNullOrWhiteSpace(domain.AuthorizationProfileId)
                        && solutionEditModel.Authorizations?.Profiles.Any(profile => profile.ProfileId == domain.AuthorizationProfileId) != true)
                    {
                        throw new ArgumentException($"Select an available authentication profile for OData domain {domain.Identifier}.");
                    }
                }
            }

            if (exactOnlineDomains != null)
            {
                foreach (var domain in exactOnlineDomains)
                {
                    // Exact Online domains always require a profile whose endpoints resolve to a
                    // base URL; the resolver receives null when no profile ID matches.
                    var selectedProfile = solutionEditModel.Authorizations?.Profiles
                        .FirstOrDefault(item => item.ProfileId == domain.AuthorizationProfileId);
                    if (!ExactOnlineEndpointResolver.TryResolveBaseUrl(selectedProfile, out _))
                    {
                        throw new ArgumentException($"Select an Exact Online OAuth profile with matching regional endpoints for ExactOnline domain {domain.Identifier}.");
                    }
                }
            }

            string serialisedSolutionConfig = MySerializer<SASolutionEditModel>.Serialize(solutionEditModel);
            // Solutions are matched on the "solutionID" attribute among direct children named
            // "Solution" of the first Solutions element.
            XmlNode solutionsNode = SilverApplication.Instance.Configuration.ApplicationDocument.SelectSingleNode("//Solutions");
            System.Collections.Generic.List<XmlNode> existingNodes = solutionsNode.ChildNodes.Cast<XmlNode>().ToList();
            XmlNode solutionNode = existingNodes.FirstOrDefault(node =>
                node.Name == "Solution" &&
                node.Attributes?["solutionID"]?.Value == solutionEditModel.SolutionID);
            XmlDocument document = new XmlDocument();
            document.LoadXml(serialisedSolutionConfig);
            // Authorization settings are written into the serialized element before import, so
            // they are saved together with the rest of the solution.
            AuthorizationConfigurationSerializer.Write(document.DocumentElement, solutionEditModel.Authorizations,
                solutionEditModel.SolutionID);
            XmlNode importedNode = SilverApplication.Instance.Configuration.ApplicationDocument.ImportNode(document.DocumentElement, true);

            if (solutionNode != null)
            {
                solutionNode.ParentNode.ReplaceChild(importedNode, solutionNode);
            }
            else
            {
                solutionsNode.InsertAfter(importedNode, solutionsNode.LastChild);
            }

            var configuration = SilverApplication.Instance.Configuration;
            // Save failures are detected by the growth of the configuration's error list rather
            // than by an exception, so the count is taken before saving.
            int errorCount = configuration.Errors.Count;
            configuration.SaveConfiguration();

            // On failure, the previous Solution element is swapped back in, or the newly appended
            // one is removed, so the in-memory document again matches the saved file.
            if (configuration.Errors.Count > errorCount)
            {
                if (solutionNode != null)
                {
                    solutionsNode.ReplaceChild(solutionNode, importedNode);
                }
                else
                {
                    solutionsNode.RemoveChild(importedNode);
                }

                throw new InvalidOperationException("The solution configuration could not be saved.");
            }


            // The running solution with the same ID, if loaded, is updated to match without a
            // reload.
            var sSolution =
                SilverApplication.Instance.Solutions.FirstOrDefault(solution =>
                    solution.Configuration.ID == solutionEditModel.SolutionID);

            if (sSolution != null)
            {
                // Entries of both remote types are removed and rebuilt from the edit model, so
                // deleted domains disappear; entries of other OData types are kept.
                sSolution.Configuration.Domains.OData.RemoveAll(domain => domain.ODataType == "OData" || domain.ODataType == "ExactOnline");
                if (oDataDomains != null)
                {
                    foreach (var domain in oDataDomains)
                    {
                        sSolution.Configuration.Domains.OData.Add(new SilverSolutionDomainOData
                        {
                            Identifier = domain.Identifier,
                            BaseURL = domain.BaseURL,
                            Meta = domain.Meta,
                            AuthorizationProfileId = domain.AuthorizationProfileId
                        });
                    }
                }

                if (exactOnlineDomains != null)
                {
                    foreach (var domain in exactOnlineDomains)
                    {
                        // The validation loop above already required a resolvable profile for each
                        // Exact Online domain, which this lookup relies on.
                        var selectedProfile = solutionEditModel.Authorizations.Profiles.First(item => item.ProfileId == domain.AuthorizationProfileId);
                        // The base URL comes from the resolver, based on the profile's regional
                        // endpoints, not from the edit model.
                        ExactOnlineEndpointResolver.TryResolveBaseUrl(selectedProfile, out var resolvedBaseUrl);
                        sSolution.Configuration.Domains.OData.Add(new SilverSolutionDomainExactOnline
                        {
                            Identifier = domain.Identifier,
                            BaseURL = resolvedBaseUrl,
                            Division = domain.Division,
                            AuthorizationProfileId = domain.AuthorizationProfileId
                        });
                    }
                }

                // Authorizations are read back from the element that was actually saved, not taken
                // from the edit model.
                sSolution.Configuration.Authorizations = AuthorizationConfigurationSerializer.Read(importedNode,
                    solutionEditModel.SolutionID);
            }
            // Reached only after a successful save; every failure path above throws first, so
            // pending changes stay visible for a retry.
            solutionEditModel.AcceptChanges();
        }

        /// <summary>
        /// Triggers a load through the silver business entity list without clearing any cache
        /// first.
        /// </summary>
        public void LoadEntities(SilverSolution solution)
        {
            silverBusinessEntityEditService.GetList(solution);
        }

        /// <summary>
        /// Clears all six sub-service caches. The constructor's event hooks may clear some of them
        /// again.
        /// </summary>
        public void CleanCachedEntities(SilverSolution solution)
        {
            silverControllerEditService.CleanCache(solution);
            silverBusinessEntityEditService.CleanCache(solution);
            businessEntityListEditService.CleanCache(solution);
            businessEntityEditService.CleanCache(solution);
            baseEntityEditService.CleanCache(solution);
            lookupEditService.CleanCache(solution);
        }

        /// <summary>
        /// Copies a business entity under a new name, along with its lists and, when
        /// IncludeController is set, its silver business entities and controllers. It then copies
        /// the solution-level cards and grid layouts that reference it. Old IDs are mapped to new
        /// GUIDs so cross-references inside the copies point at the copies. The cloned entity is
        /// written after all its dependents, and the solution caches are cleared last.
        /// </summary>
        public void CloneBusinessEntity(SilverSolution solution, BusinessEntityEditModel be, CloneBusinessEntityInput cbei)
        {
            // Every Clone call receives this map. For an entity "Order" cloned as "Order2",
            // "$$Local:Order." maps to "$$Local:Order2.".
            Dictionary<string, string> replaceMap = new Dictionary<string, string>();
            replaceMap.Add("$$Local:" + be.Name + ".", "$$Local:" + cbei.BusinessEntityName + ".");
            var bels = businessEntityListEditService.GetList(solution);
            // Materialised with ToList, so adding clones to the same cached list below does not
            // change the set being cloned.
            var belistToClone = bels.Where(x=>x.BusinessEntityName==be.Name).ToList();
            var secondBSE = be.Clone<BusinessEntityEditModel>(jsonSettings, replaceMap);
            secondBSE.Id = Guid.NewGuid().ToString();
            secondBSE.Name = cbei.BusinessEntityName;
            secondBSE.UiName = cbei.BusinessEntityUiName==null ? cbei.BusinessEntityName : cbei.BusinessEntityUiName;
            // The clone shares the original's BaseEntities collection instance rather than getting
            // a copy.
            secondBSE.BaseEntities = be.BaseEntities;
            // A new tracker that is then reset makes the clone start with no pending changes.
            secondBSE.AttachTracker(new ChangeTracker(), forceAttach: true);
            secondBSE.ChangeTracker.Reset();
            var bses = businessEntityEditService.GetList(solution);
            bses.Add(secondBSE);
            
            if (belistToClone.Count > 0)
            {
                foreach (var sourceList in belistToClone)
                {
                    BusinessEntityListEditModel bel = sourceList.Clone<BusinessEntityListEditModel>(jsonSettings, replaceMap);
                    // Cloned list names are prefixed with the new entity name: "Order_List"
                    // becomes "Order2_Order_List".
                    bel.Name = cbei.BusinessEntityName + "_" + sourceList.Name;
                    bel.BusinessEntityName = cbei.BusinessEntityName;
                    bels.Add(bel);
                    ApplyChange(solution, bel);
                }
            }

            // Maps original sub-controller IDs to new GUIDs; grid layout items use it later to
            // re-point their selections.
            var subControllerMap = new Dictionary<string, string>();
            List<SilverBusinessEntityEditModel> addedSBEs = new List<SilverBusinessEntityEditModel>();
            List<BusinessControllerEditModel> addedBusinessControllers = new List<BusinessControllerEditModel>();
            if (cbei.IncludeController)
            {
                var sbes = silverBusinessEntityEditService.GetList(solution);
                var businessControllers = silverControllerEditService.GetControllersList(solution);
                // Each silver business entity of the original entity is cloned under the new
                // entity's name.
                var sbeToClone = sbes.Where(x => x.BusinessEntityName == be.Name);
                foreach (var sbe in sbeToClone)
                {
                    var clonedSbe = sbe.Clone<SilverBusinessEntityEditModel>(jsonSettings, replaceMap);
                    clonedSbe.Name = cbei.BusinessEntityName;
                    clonedSbe.BusinessEntityName = cbei.BusinessEntityName;
                    // Uses the same prefix rule as the cloned lists, so the main list reference
                    // matches a list cloned above.
                    clonedSbe.SilverBusinessEntityListName = cbei.BusinessEntityName + "_" + clonedSbe.SilverBusinessEntityListName;
                    clonedSbe.MainList.BusinessEntityList.Name = clonedSbe.SilverBusinessEntityListName;
                    clonedSbe.MainList.BusinessEntityList.BaseListName = clonedSbe.SilverBusinessEntityListName;
                    clonedSbe.BusinessEntity = secondBSE;
                    addedSBEs.Add(clonedSbe);
                    // Controllers are found by the original silver business entity's name.
                    var bController = silverControllerEditService.GetControllerBySBEName(solution, sbe.Name);
                    if (bController == null) //a silver business entity without a controller is cloned without one
                        continue;
                    var clone =
                        bController.Clone<BusinessControllerEditModel>(jsonSettings, replaceMap);
                    clone.Name = clonedSbe.Name;
                    clone.SilverBusinessEntities.SilverBusinessEntity.Name = clonedSbe.Name;
                    // TryAdd keeps the first new ID assigned to an original ID, so a
                    // sub-controller ID shared by several cloned controllers maps to one new ID.
                    foreach (var subController in clone.SubControllers)
                    {
                        subControllerMap.TryAdd(subController.Id, Guid.NewGuid().ToString());
                        subController.Id = subControllerMap[subController.Id];
                    }
                    // Every event trigger gets a new ID, so triggers of the original and of the
                    // clone do not collide.
                    foreach (var eventTrigger in clone.EventTriggers.EventTrigger)
                    {
                        eventTrigger.TriggerId = Guid.NewGuid().ToString();
                    }

                    clone.SilverBusinessEntity = clonedSbe;
                    addedBusinessControllers.Add(clone);
                }

                // Silver business entities are written before controllers, which refer to them by
                // name.
                foreach (var sbe in addedSBEs)
                {
                    sbes.Add(sbe);
                    ApplyChange(solution, sbe);
                }

                foreach (var bController in addedBusinessControllers)
                {
                    businessControllers.Add(bController);
                    ApplyChange(solution, bController);
                }
            }
            // The scope lives until the method returns, so the resolved solution service stays
            // valid for the save and cache removal at the end.
            using var scope = serviceProvider.CreateScope();
            var solutionService = scope.ServiceProvider.GetService<ISolutionService>();
            var sConfigurations = solutionService.GetSolutionConfigurations(solution);
            var bcardsMap = new Dictionary<string, string>();
            List<BeCard> addedCards = new List<BeCard>();
            // The cards are enumerated through a live Where query over the collection, so the
            // copies are collected in addedCards and added after the loop; adding during
            // enumeration would change the collection being enumerated.
            foreach (var beCard in sConfigurations.BusinessEntityCards.Where(x => x.BusinessEntity == be.Name))
            {
                var cCard =
                    beCard.Clone<BeCard>(jsonSettings, replaceMap);
                // Card name becomes "<new>_<old>_Cloned", for example "Order2_Summary_Cloned".
                cCard.Id = Guid.NewGuid().ToString();
                cCard.Name = secondBSE.Name + "_" + cCard.Name;
                cCard.BusinessEntity = secondBSE.Name;
                cCard.ControllerName = secondBSE.Name;
                // HTML content is rewritten here with the same "$$Local:" replacement the map
                // describes.
                cCard.HtmlContent = cCard.HtmlContent.Replace("$$Local:" + be.Name + ".", "$$Local:" + secondBSE.Name + ".");
                cCard.ControlId = Guid.NewGuid();
                cCard.Name = cCard.Name + "_Cloned";
                // If the original entity used this card as its card template, the clone points to
                // the copy.
                if (be.CardTemplate == beCard.Id)
                {
                    secondBSE.CardTemplate = cCard.Id;
                }
                addedCards.Add(cCard);
                // Old-to-new card IDs, used below to re-point grid layout items.
                bcardsMap.Add(beCard.Id, cCard.Id);
                // The silver business entities of the cloned entity are re-written for every card
                // copied, so each one ends up with any grid template re-pointed.
                var sbes = silverBusinessEntityEditService.GetList(solution);
                foreach (var sbe in sbes.Where(x => x.BusinessEntityName == secondBSE.Name))
                {
                    if (sbe.MainList.BusinessEntityList.GridTemplate == beCard.Id)
                    {
                        sbe.MainList.BusinessEntityList.GridTemplate = cCard.Id;
                    }
                    ApplyChange(solution, sbe);
                }
            }
            // Cards are added only now, after the enumeration over the same collection has
            // finished.
            foreach (var card in addedCards)
            {
                sConfigurations.BusinessEntityCards.Add(card);
            }

            // Same pattern as the cards: collect the copies, remap their IDs, add them after
            // enumerating.
            var gridLayoutsMap = new Dictionary<string, string>();
            List<GridLayoutModel> addedGridLayouts = new List<GridLayoutModel>();
            foreach (var grid in sConfigurations.BusinessEntityGridLayouts.Where(x => x.BusinessEntity == be.Name))
            {
                var cGrid =
                    grid.Clone<GridLayoutModel>(jsonSettings, replaceMap);
                gridLayoutsMap.Add(grid.Id, Guid.NewGuid().ToString());
                cGrid.Id = gridLayoutsMap[grid.Id];
                // For example, layout "Details" becomes "Order2_Details_Cloned".
                cGrid.LayoutName = secondBSE.Name + "_" + grid.LayoutName + "_Cloned";
                cGrid.BusinessEntity = secondBSE.Name;
                // A cloned controller whose details page used this layout is switched to the copy
                // and written again.
                foreach (var bController in addedBusinessControllers)
                {
                    if (bController.SilverBusinessEntities.SilverBusinessEntity.DetailsPageLayout == grid.Id)
                    {
                        bController.SilverBusinessEntities.SilverBusinessEntity.DetailsPageLayout = cGrid.Id;
                        ApplyChange(solution,bController);
                    }
                }
                // Text fields on every layout item get the "$$Local:" replacement. The style class
                // is rewritten only when a style exists.
                foreach (var layoutItem in cGrid.LayoutItems)
                {
                    layoutItem.Title = layoutItem.Title.Replace("$$Local:" + be.Name + ".", "$$Local:" + secondBSE.Name + ".");
                    if (layoutItem.Style != null)
                    {
                        layoutItem.Style.Class = layoutItem.Style.Class.Replace("$$Local:" + be.Name + ".", "$$Local:" + secondBSE.Name + ".");
                    }

                    if (layoutItem is GridBusinessEntityItem businessEntityItem)
                    {
                        // A template ID with no copied card stays as it is and keeps pointing at
                        // the original card.
                        if (!string.IsNullOrEmpty(businessEntityItem.TemplateId) && bcardsMap.TryGetValue(businessEntityItem.TemplateId, out var mappedTemplateId))
                        {
                            businessEntityItem.TemplateId = mappedTemplateId;
                        }
                    }

                    if (layoutItem is GridEmbeddedItem embeddedItem)
                    {
                        embeddedItem.Source = embeddedItem.Source.Replace("$$Local:" + be.Name + ".", "$$Local:" + secondBSE.Name + ".");
                    }

                    // Only sub-controllers that were cloned survive the rewrite. Selections [A, B]
                    // with only A mapped become [A'], and without IncludeController the map is
                    // empty, so every selection is cleared.
                    if (layoutItem is GridSubControllerItem subControllerItem)
                    {
                        var replaceSubControllers = new List<string>();
                        if (subControllerItem.SelectedSubControllers != null && subControllerItem.SelectedSubControllers.Count > 0)
                        {
                            foreach (var subController in subControllerItem.SelectedSubControllers)
                            {
                                if (subControllerMap.ContainsKey(subController))
                                {
                                    replaceSubControllers.Add(subControllerMap[subController]);
                                }
                            }
                        }
                        subControllerItem.SelectedSubControllers = replaceSubControllers;
                    }
                }

                addedGridLayouts.Add(cGrid);
            }
            // Layouts are added only after the enumeration has finished.
            foreach (var gridLayout in addedGridLayouts)
            {
                sConfigurations.BusinessEntityGridLayouts.Add(gridLayout);
            }
            // The cloned entity is written after its lists, silver business entities and
            // controllers.
            ApplyChange(solution, secondBSE);

            // Cards and layouts are saved as one configuration set. The list-affected
            // notification, the reload and the cache removal follow, so later reads see the new
            // models.
            solutionService.SaveSolutionConfigurations(solution,sConfigurations);
            businessEntityEditService.InvokeBusinessEntityListAffected(solution);
            ReloadEntities(solution);
            solutionService.RemoveCache(solution);
        }

        /// <summary>
        /// Reloads entities only on the first call for this instance; later calls do nothing,
        /// whatever solution is passed.
        /// </summary>
        public void InitiateEntities(SilverSolution solution)
        {
            if (isInitiated == false)
            {
                ReloadEntities(solution);
                isInitiated = true;
            }
           
        }

        #region Serialisation Helpers

        /// <summary>
        /// Serializes a model as a bare XML element: no declaration, no namespace attributes, tab
        /// indentation and "\n" line breaks. The result can be parsed directly with LoadXml and
        /// imported into the configuration document.
        /// </summary>
        public static class MySerializer<T>
        {
            public static string Serialize(T obj)
            {
                XmlSerializer serializer = new XmlSerializer(typeof(T));
                XmlSerializerNamespaces namespaces = new XmlSerializerNamespaces();
                // Mapping the empty prefix to the empty namespace stops XmlSerializer from adding
                // the xsi and xsd namespace declarations to the root.
                namespaces.Add(string.Empty, string.Empty); 

                // Omitting the declaration matters because the output is spliced into an existing
                // document as an element, not used as a standalone file.
                XmlWriterSettings settings = new XmlWriterSettings
                {
                    OmitXmlDeclaration = true,
                    Indent = true,
                    IndentChars = "\t",
                    NewLineChars = "\n",
                    NewLineHandling = NewLineHandling.Replace
                };

                using (StringWriter stringWriter = new StringWriter()) 
                using (XmlWriter xmlWriter = XmlWriter.Create(stringWriter, settings))
                {
                    serializer.Serialize(xmlWriter, obj, namespaces);
                    return stringWriter.ToString().Trim(); // Remove leading/trailing whitespace
                }
            }
        }

        /// <summary>
        /// StringWriter subclass reporting UTF-8, so an XmlWriter writing into it declares
        /// encoding="utf-8" rather than the default utf-16.
        /// </summary>
        public class Utf8StringWriter : StringWriter
        {
            public override Encoding Encoding => Encoding.UTF8;
        }

        #endregion
    }
}
