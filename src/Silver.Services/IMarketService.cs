using Microsoft.Extensions.Configuration;
using Silver.Models.SilverMarketModels;
using Silver.Models.ViewModels;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Silver.Services
{
    /// <summary>
    /// Client for Silver.Market covering authorization, categories, packages, tags and the solution
    /// template XML. Categories and packages are addressed by string ids. AuthorizeAsync returns a
    /// string naming the authorization type on success. CheckAuthorizationAsync and
    /// IsMarketAvailable only report state as bool. GetMarketPackagesAsync filters packages by the
    /// requested authorization.
    /// </summary>
    public interface IMarketService
    {
        /// <summary>
        /// Gets configuration of application
        /// </summary>
        IConfiguration Configuration { get; }

        /// <summary>
        /// Authorizes the user at the Market
        /// </summary>
        /// <param name="model">Login data to Market</param>
        /// <returns>Returns string describing authorization type (if authorization was successful).</returns>
        Task<string> AuthorizeAsync(LoginViewModel model);

        /// <summary>
        /// Checks the authorization of the user
        /// </summary>
        Task<bool> CheckAuthorizationAsync();

        /// <summary>
        /// Creates new market category
        /// </summary>
        /// <param name="category">Model of new category</param>
        /// <returns>New created market category</returns>
        Task<MarketCategory> CreateMarketCategoryAsync(MarketCategory category);

        /// <summary>
        /// Deletes market category
        /// </summary>
        /// <param name="id">ID of category to delete</param>
        /// <returns>Task</returns>
        Task DeleteMarketCategoryAsync(string id);

        /// <summary>
        /// Returns all registered categories with any type of assigned packages
        /// </summary>
        /// <returns>List of categories to query.</returns>
        Task<List<MarketCategory>> GetMarketCategoriesAsync();

        /// <summary>
        /// Returns market category by ID.
        /// </summary>
        /// <param name="id">Id of the category to query.</param>
        /// <returns>Market category with query ID</returns>
        Task<MarketCategory> GetMarketCategoryByIdAsync(string id);

        /// <summary>
        /// Returns specified market package based on its ID
        /// </summary>
        /// <param name="id">Package ID to return</param>
        /// <returns>Market package with specified ID</returns>
        Task<MarketPackage> GetMarketPackageByIdAsync(string id);

        /// <summary>
        /// Gets packages of required authorization
        /// </summary>
        /// <returns>List of registered packages filtered by requested authorization.</returns>
        Task<List<MarketPackage>> GetMarketPackagesAsync();

        /// <summary>
        /// Returns XML representation of solution template.
        /// </summary>
        Task<string> GetTemplateXml();

        /// <summary>
        /// Checks if the Market is available on the selected Market URL and if it is in service
        /// </summary>
        /// <returns>True if the market is available, else returns false</returns>
        Task<bool> IsMarketAvailable();

        /// <summary>
        /// Updates existing market category.
        /// </summary>
        /// <param name="id">ID of category to update</param>
        /// <param name="category">Edit model of the updated category</param>
        /// <returns>Task.</returns>
        Task UpdateMarketCategoryAsync(string id, MarketCategory category);

        /// <summary>
        /// Gets a list of available tags from the associated Silver.Market
        /// </summary>
        /// <returns>Returns a list of tags that can be assigned to a market package</returns>
        Task<List<MarketTag>> GetMarketTags();
    }
}
