using Silver.BusinessControllers;
using Silver.Models;

namespace Silver.Services;

/// <summary>
/// Default search fields for a business controller. One overload takes the controller, the other
/// takes its name.
/// </summary>
public interface ISearchService
{
    /// <summary>
    /// Returns a list of searchable properties for this SilverBusinessController
    /// </summary>
    /// <param name="sbc">SilverBusinessController to find searchable properties for.</param>
    /// <returns>A list of searchable properties for this controller.</returns>
    List<SearchFieldModel> GetControllerDefaultSearchFields(SilverBusinessController sbc);

    /// <summary>
    /// Returns a list of searchable properties for this SilverBusinessController
    /// </summary>
    /// <param name="controllerName">SilverBusinessController to find searchable properties for.</param>
    /// <returns>A list of searchable properties for this controller.</returns>
    List<SearchFieldModel> GetControllerDefaultSearchFields(string controllerName);
}
