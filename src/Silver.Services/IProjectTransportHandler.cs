using Silver.Models.ViewModels;

namespace Silver.Services;

// Defines methods for handling project transportation.
public interface IProjectTransportHandler
{
    /// <summary>
    /// Retrieves a list of project information.
    /// </summary>
    /// <returns>A list of DirectoryInfo objects representing project information.</returns>
    List<DirectoryInfo> GetProjectInfos();

    /// <summary>
    /// Retrieves data for the specified API authentication view model.
    /// </summary>
    /// <param name="apiAuthenticationViewModel">The API authentication view model.</param>
    /// <returns>A task that represents the asynchronous operation. 
    /// The task result contains an ApplicationXmlViewModel object that represents the retrieved data.</returns>
    Task<ApplicationXmlViewModel> RetrieveData(ApiAuthenticationViewModel apiAuthenticationViewModel);

    /// <summary>
    /// Saves the project with the specified name and application XML view model.
    /// </summary>
    /// <param name="projectName">The name of the project.</param>
    /// <param name="applicationXmlView">The application XML view model to save.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task SaveProject(string projectName, ApplicationXmlViewModel applicationXmlView);

    /// <summary>
    /// Saves a project with the specified name and API authentication view model.
    /// </summary>
    /// <param name="projectName">The name of the project.</param>
    /// <param name="apiAuthenticationViewModel">The API authentication view model.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task SaveProject(string projectName, ApiAuthenticationViewModel apiAuthenticationViewModel);

    /// <summary>
    /// Validates the project name.
    /// </summary>
    /// <param name="projectName">The name of the project to validate.</param>
    /// <returns>The validated project name.</returns>
    string ValidateProjectName(string projectName);

    #region Git

    /// <summary>
    /// Authenticates an API using the provided API authentication `viewModel.`
    /// </summary>
    /// <param name="apiAuthenticationViewModel">The API authentication view model.</param>
    /// <returns>The authenticated API authentication view model.</returns>
    Task<ApiAuthenticationViewModel> Authenticate(ApiAuthenticationViewModel apiAuthenticationViewModel);

    /// <summary>
    /// Deploys the XMLs by installing a package.
    /// </summary>
    /// <param name="apiAuthenticationViewModel">The API authentication view model.</param>
    /// <param name="axvm">The application XML view model.</param>
    /// <returns>A task representing the asynchronous operation.</returns>
    Task DeployXmls(ApiAuthenticationViewModel apiAuthenticationViewModel, ApplicationXmlViewModel axvm);

    #endregion
}
