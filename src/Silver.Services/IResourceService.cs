using Silver.Models.ViewModels;

namespace Silver.Services;

// Service for interacting with the Resources folder
public interface IResourceService
{
    /// <summary>
    /// Get the font awesome json model containing available icons in the browser
    /// </summary>
    /// <returns>FontAwesomeIcons model with available icons for the browser</returns>
    FontAwesomeIcons GetFontAwosomeIcons();
}
