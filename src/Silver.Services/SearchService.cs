/*
 * Builds the default search criteria for a business controller. It instantiates the controller's
 * main entity and turns each property's search mapping into a SearchFieldModel. Boolean properties
 * with a default set produce an "EQ" filter. Other properties with a DefaultSearchValue have it
 * evaluated by the value evaluator service, and range operators get a second evaluated end value.
 */
using System.Collections.Generic;
using Silver.Resources;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Configuration;
using Silver.Models;

namespace Silver.Services
{
    public class SearchService : ISearchService
    {
        private readonly IControllerService _controllerService;
        private readonly IValueEvaluatorService _evaluatorService;
        public SearchService(IControllerService controllerService, IValueEvaluatorService evaluatorService)
        {
            _controllerService = controllerService;
            _evaluatorService = evaluatorService;
        }

        public List<SearchFieldModel> GetControllerDefaultSearchFields(string controllerName)
        {
            // This overload looks the controller up by name and delegates to the overload below.
            SilverBusinessController sbc = _controllerService.GetController(controllerName);
            return GetControllerDefaultSearchFields(sbc);
        }

        public List<SearchFieldModel> GetControllerDefaultSearchFields(SilverBusinessController sbc)
        {
            // The entity is created from the main entity's configuration only so that its property
            // mappings can be read.
            IBusinessEntity be = sbc.InstantiateBusinessEntity(sbc.MainBusinessEntity.Data.Configuration, true);
            List<SearchFieldModel> list = new();

            foreach (BusinessEntityProperty property in be.Properties)
            {
                // A boolean default takes priority: the continue below skips the
                // DefaultSearchValue check for that property.
                if (property.Base.Mapping.TreatAsBoolean && property.Mapping.Search.BooleanDefaultValue != SearchPropertyBooleanDefaultValue.None)
                {
                    list.Add(
                        new SearchFieldModel()
                        {
                            Operator = "EQ",
                            PropertyName = property.BaseMappingBaseEntityPropertyName,
                            Value = property.Mapping.Search.BooleanDefaultValue == SearchPropertyBooleanDefaultValue.True ? "1" : "0"
                        });
                    continue;
                }

                if (property.Mapping.Search.DefaultSearchValue != null && property.Mapping.Search.DefaultSearchValue != "")
                {
                    string operatorString = property.Mapping.Search.DefaultSearchOperator;
                    // The default is evaluated at call time; a null result drops the property from
                    // the list.
                    var defaultValue = _evaluatorService.Evaluate(property.Mapping.Search.DefaultSearchValue);
                    if (defaultValue != null)
                    {
                        var searchField = new SearchFieldModel()
                        {
                            Operator = operatorString,
                            PropertyName = property.BaseMappingBaseEntityPropertyName,
                            Value = defaultValue.ToString()
                        };

                        // The comparison ignores case, so "Between" or "NOTBETWEEN" also fetch an
                        // end value. ValueEnd stays null when that value evaluates to null.
                        if (operatorString.ToLower() == "between" || operatorString.ToLower() == "notbetween")
                        {
                            var rangeEndValue = _evaluatorService.Evaluate(property.Mapping.Search.DefaultSearchRangeEndValue);
                            searchField.ValueEnd = rangeEndValue?.ToString();
                        }
                        list.Add(searchField);
                    }
                }
            }
            return list;
        }


    }
}
