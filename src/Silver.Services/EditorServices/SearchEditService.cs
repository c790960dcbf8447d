/*
 * Searches a solution's edit models for a term by walking their public properties with reflection.
 * SearchCustom gets lists from the injected edit services for each chosen kind, in the order base
 * entities, business entities, controllers, lookups, basement calls, and keeps the items that
 * SearchInDept accepts; SearchAll turns every kind on. SearchInDept recurses into nested objects
 * and collections and hands leaf values to IsSearchMatch, which applies the case and whole-value
 * options. A "Column:term" prefix limits matches to properties of that name.
 */
using System.Collections;
using System.Net.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;
using Newtonsoft.Json.Serialization;
using Silver.Application;
using Silver.Configuration;
using Silver.Core;
using Silver.Models.EditModel.BusinessEntity;
using Silver.Models.EditModel;
using System.Reflection;
using System.Xml.Serialization;
using Silver.Models.EditModel.SilverBusinessEntity;
using System.Text.Json.Serialization;
using Silver.Models.EditModel.Controller;
using Silver.Models.EditModel.BasementCalls;
using Silver.Models.EditModel.Lookup;

namespace Silver.Services.EditorServices;

public class SearchEditService : ISearchEditService
{
    private readonly IBaseEntityEditService baseEntityEditService;
    private readonly IBusinessEntityEditService businessEntityEditService;
    private readonly ISilverControllerEditService silverControllerEditService;
    private readonly ILookupEditService lookupEditService;
    private readonly IBasementCallEditService basementCallEditService;
    private readonly ISilverBusinessEntityEditService silverBusinessEntityEditService;

    public SearchEditService(IBaseEntityEditService baseEntityEditService, IBusinessEntityEditService businessEntityEditService, ISilverControllerEditService silverControllerEditService, ILookupEditService lookupEditService, IBasementCallEditService basementCallEditService, ISilverBusinessEntityEditService silverBusinessEntityEditService)
    {
        this.baseEntityEditService = baseEntityEditService;
        this.businessEntityEditService = businessEntityEditService;
        this.silverControllerEditService = silverControllerEditService;
        this.lookupEditService = lookupEditService;
        this.basementCallEditService = basementCallEditService;
        this.silverBusinessEntityEditService = silverBusinessEntityEditService;
    }

    public IEnumerable<IBaseEditModel> SearchAll(SilverSolution solution, string searchTerm, bool matchCase = false, bool matchWhole = false)
    {
        return SearchCustom(solution, searchTerm, matchCase, matchWhole, true, true, true, true, true);
    }
    /// <summary>
    /// Results keep the kind order, and within each kind the order its service returns; nothing is
    /// de-duplicated.
    /// </summary>
    public IEnumerable<IBaseEditModel> SearchCustom(SilverSolution solution, string searchTerm, bool matchCase = false, bool matchWhole = false, bool includeBase = false, bool includeBusiness = false, bool includeController = false, bool includeLookup = false, bool includeBasement = false)
    {
        List<IBaseEditModel> result = [];
        if (includeBase)
        {
            List<BaseEntityEditModel> baseEntities = baseEntityEditService.GetBaseEntityList(solution);
            result.AddRange(baseEntities.Where(x => SearchInDept(x, searchTerm, matchCase, matchWhole)));
        }
        if (includeBusiness)
        {
            List<BusinessEntityEditModel> businesses = businessEntityEditService.GetList(solution);

            result.AddRange(businesses.Where(x => SearchInDept(x, searchTerm, matchCase, matchWhole)));
        }
        if(includeController)
        {
            List<BusinessControllerEditModel> controllers = silverControllerEditService.GetControllersList(solution);

            var silverBusinessEntities = silverBusinessEntityEditService.GetList(solution);
            // Where is deferred, so this filter runs again over all silver business entities for
            // each controller below.
            var businessEntitiesFound = silverBusinessEntities.Where(x => SearchInDept(x, searchTerm, matchCase, matchWhole));
            
            foreach (var controller in controllers)
            {
                // A controller matches if the silver business entity it names matched, or if the
                // controller itself does; the found entity is attached only when none is set yet.
                var found = businessEntitiesFound.FirstOrDefault(x => x.Name == controller.SilverBusinessEntities.SilverBusinessEntity.Name);
                if (found != null || SearchInDept(controller, searchTerm, matchCase, matchWhole))
                {
                    controller.SilverBusinessEntity ??= found;
                    result.Add(controller);
                }
            }
        }
        if(includeLookup)
        {
            List<LookUpEditModel> lookups = lookupEditService.GetLookups(solution);
            result.AddRange(lookups.Where(x => SearchInDept(x, searchTerm, matchCase, matchWhole)));
        }
        if(includeBasement)
        {
            List<BasementCallEditModel> basementCalls = basementCallEditService.GetList(solution, false);
            result.AddRange(basementCalls.Where(x => SearchInDept(x, searchTerm, matchCase, matchWhole)));
        }

        return result;
    }

    public bool SearchInDept(object obj, string searchTerm, bool matchCase, bool matchWhole)
    {
        string columnName = null;
        string term = searchTerm;

        // "Name:Customer" gives column "Name" and term "Customer". With more colons, as in
        // "a:b:c", the first and last parts are used. Terms starting with "BasementCall:" are
        // searched as written. The full term is passed on when recursing, so the column is parsed
        // again and applies by name at every level.
        if (searchTerm.Contains(":") && !searchTerm.StartsWith("BasementCall:"))
        {
            var parts = searchTerm.Split(":");
            columnName = parts.FirstOrDefault();
            term = parts.LastOrDefault();
        }

        if (obj == null) return false; // Base case: if the object is null, skip it.

        Type type = obj.GetType();
        PropertyInfo[] properties = type.GetProperties();
        foreach (var property in properties)
        {
            // Skips properties that carry JsonIgnore from System.Text.Json, XmlIgnore or
            // IgnoreSearch.
            if (property.CustomAttributes.Any(x => x.AttributeType == typeof(System.Text.Json.Serialization.JsonIgnoreAttribute) || x.AttributeType == typeof(XmlIgnoreAttribute) || x.AttributeType == typeof(IgnoreSearchAttribute))) continue;

            object value = property.GetValue(obj, null); // The value of the current property
            if (value == null) continue;
            // Strings are also IEnumerable, so string-typed properties are kept out of this branch
            // and compared as whole values below.
            if (value is IEnumerable enumerable && !property.PropertyType.IsPrimitive && property.PropertyType != typeof(string))
            {

                foreach (var item in enumerable)
                {
                    // A string or a value in the list is compared to the term, as a property of its own would be
                    if (item != null && (item is string || !item.GetType().IsClass))
                    {
                        // For lists of values the column is checked against the collection
                        // property's name, so "Tags:red" finds "red" in a Tags list.
                        if (IsSearchMatch(item.ToString(), term, matchCase, matchWhole) && (columnName == null || property.Name.Trim().ToLower() == columnName.ToLower()))
                            return true;
                    }
                    // Check if the item in the list is an instance of a custom class
                    else if (SearchInDept(item, searchTerm, matchCase, matchWhole)) // Recursively check for nested objects
                        return true; // Early exit on match
                }
            }
            else
            {
                // Value types that are not primitive, such as enums or DateTime, are not classes,
                // so they fall through to the ToString comparison.
                var propertyType = property.PropertyType;
                // Check if the property is a class (and not a primitive or string) to recurse
                if (propertyType.IsClass && property.PropertyType != typeof(string))
                {
                    if (SearchInDept(value, searchTerm, matchCase, matchWhole)) // Recursively check for nested objects
                        return true; // Early exit on match
                }
                else
                {
                    // If it's a primitive property or string, check for the search term
                    if (IsSearchMatch(value.ToString(), term, matchCase, matchWhole))
                    {
                        // A match under another property name is ignored and the loop goes on,
                        // because a later property may be the named column.
                        if (columnName != null && property.Name.Trim().ToLower() != columnName.ToLower())
                        {
                            continue;
                        }
                        return true;
                    }
                }
            }
        }

        return false; // No match found
    }

    public bool IsSearchMatch(string value, string searchTerm, bool matchCase, bool matchWhole)
    {
        // Both sides are trimmed, and without matchCase both are lower-cased: " Customer " and
        // "cust" become "customer" and "cust", which match as a substring but not with matchWhole.
        searchTerm = searchTerm.Trim();
        value = value.Trim();
        if (!matchCase)
        {
            searchTerm = searchTerm.ToLower();
            value = value.ToLower();
        }
        if (matchWhole)
        {
            return value == searchTerm;
        }
        else
        {
            return value.Contains(searchTerm);
        }
    }
}
