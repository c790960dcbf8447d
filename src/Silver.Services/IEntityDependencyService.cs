using System.Collections.Generic;
using Silver.Application;
using Silver.Models.EditModel;

namespace Silver.Services
{
    /// <summary>
    /// Collects dependencies of components such as user actions or pages into dependency scripts.
    /// It produces CREATE SQL through GetSqlScript and a data script through GetDataScript.
    /// includeData defaults to false, so data-related actions are left out unless asked for.
    /// </summary>
    public interface IEntityDependencyService
    {
        /// <summary>
        /// Event that is triggered when an extended business entity is selected
        /// </summary>
        public System.Action<string> OnExtendedBusinessEntitySelection { get; set; }
        
        /// <summary>
        /// Dependency scripts
        /// </summary>
        public List<DependencyScript> DependencyScripts { get; set; }
        /// <summary>
        /// Gets CREATE Sql Scripts for two given Framework Business Entities and their dependencies in sql format
        /// </summary>
        /// <returns>Sql text</returns>
        string GetSqlScript();
        
        /// <summary>
        /// Gets model containing information about JS Custom actions referenced inside provided base component.
        /// </summary>
        /// <param name="baseComponentModel">Base component to search in, usually user action or page</param>
        /// <param name="includeData">If Flag according to which it is decided which action should be included in the returned dependency script</param>
        SilverDependencyEditModel GetDependencies(SilverSolution solution, BaseComponentEditModel baseComponentModel, bool includeData =false);

        /// <summary>
        /// Gets model containing information about sub dependencies from the provided base component.
        /// </summary>
        /// <param name="baseEditModel">Entry point for search</param>
        /// <param name="includeData">If Flag according to which it is decided which action should be included in the returned dependency script</param>
        /// <param name="description">Optional description of the model</param>
        SilverDependencyEditModel GetSubDependencies(SilverSolution solution, BaseComponentEditModel baseEditModel, bool includeData = false, string description = null);

        /// <summary>
        /// Returns the data script as text, the data counterpart to GetSqlScript's CREATE
        /// statements.
        /// </summary>
        string GetDataScript();
    }
}
