/*
 * Finds the logged-in user's current solution and its start page, and loads, caches and saves each
 * solution's JSON configuration. Solutions themselves come from the application-wide
 * SilverApplication instance. Configurations are read from a .json file in the solution's Xml
 * directory, named after its XML settings file, and cached in a dictionary keyed by configuration
 * ID. GetSolutionConfigurations fills that cache under loadLock and creates an empty file when
 * none exists. SaveSolutionConfigurations writes the file, reloads the building configuration and
 * drops the cached entry, so the next read loads what was saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.AspNetCore.Components.Forms;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;
using Silver.Application;
using Silver.BusinessControllers;
using Silver.Configuration;
using Silver.Core;
using Silver.Extensions;
using Silver.Models;
using Silver.Models.CustomStyleModels;
using Silver.Models.Dashboard.Grid;
using Silver.Models.EditModel;
using Silver.Models.Template;

namespace Silver.Services
{
    /// <summary>
    /// The configuration cache and its lock are instance fields, so separate instances of this
    /// service keep separate caches.
    /// </summary>
    public class SolutionService : ISolutionService
    {
        private readonly IUserService _userService;
        private readonly JsonSerializerSettings jsonSettings;

        private readonly AccessControllerNewFacade _ACNF;
        public SolutionService(IUserService userService, IAccessControllerNewFacadeFactory acnfFactory, JsonSerializerSettings jsonSettings)
        {
            _userService = userService;
            this.jsonSettings = jsonSettings;
            // The facade is obtained once, for the user logged in when the service is constructed.
            _ACNF = acnfFactory.GetAccessControllerNewFacade(userService.GetLoggedInUser());
        }


        /// <summary>
        /// Gets current solution default page.
        /// </summary>
        public string DefaultPage
        {
            get
            {
                return GetDefaultPage(GetCurrentSolution());
            }
        }


        /// <summary>
        /// Gets current silver solution.
        /// </summary>
        /// <returns>Silver solution</returns>
        public SilverSolution GetCurrentSolution(string token = null)
        {
            var user = _userService.GetLoggedInUser(token);
            // A null user or a null CurrentSolution gives a null name, which is passed on to
            // GetSolution unchanged.
            var solutionName = user?.CurrentSolution;
            return GetSolution(solutionName);
        }

        /// <summary>
        /// Gets current solution default page.
        /// </summary>
        public string GetDefaultPage(SilverSolution solution)
        {
            if (solution != null)
            {
                // Internal users get InternalStartpage and all other user types get
                // ExternalStartpage; "/" is returned when the solution is null or the matching
                // page is null.
                var userType = _userService.GetCurretUserType();
                if (userType == UserType.Internal)
                {
                    if (solution.BuildingConfiguration?.Reception?.InternalStartpage != null)
                    {
                        return solution.BuildingConfiguration?.Reception?.InternalStartpage;
                    }
                }
                else
                {
                    if (solution.BuildingConfiguration?.Reception?.ExternalStartpage != null)
                    {
                        return solution.BuildingConfiguration?.Reception?.ExternalStartpage;
                    }
                }
            }
            return "/";
        }



        /// <summary>
        /// Gets silver solution based on it's name.
        /// </summary>
        /// <param name="solutionName">Name.</param>
        /// <returns>Silver solution</returns>
        public SilverSolution GetSolution(string solutionName)
        {
            return SilverApplication.Instance.GetCurrentSolution(solutionName);
        }

        /// <summary>
        /// Gets silver solution based on its id.
        /// </summary>
        /// <param name="solutionId">Id.</param>
        /// <returns>Silver solution</returns>
        public SilverSolution GetSolutionById(string solutionId)
        {
            // Matches the configuration ID case-insensitively and returns null when no solution
            // matches; a null solutionId throws on ToLower.
            return SilverApplication.Instance.Solutions.FirstOrDefault(x => x.Configuration.ID.ToLower() == solutionId.ToLower());
        }

        /// <summary>
        /// Solutions loaded configurations.
        /// </summary>
        public Dictionary<string, SolutionConfigurations> SolutionsConfigurations { get; private set; }

        /// <summary>
        /// Takes the same lock as the loader, so a removal cannot interleave with a load.
        /// SolutionsConfigurations stays null until the first GetSolutionConfigurations call, so
        /// calling this method before that throws.
        /// </summary>
        public void RemoveCache(SilverSolution solution)
        {
            using Lock.Scope loading = loadLock.EnterScope();
            if (SolutionsConfigurations.ContainsKey(solution.Configuration.ID))
            {
                SolutionsConfigurations.Remove(solution.Configuration.ID);
            }
        }

        /// <summary>
        /// Set to true when a file load starts and back to false when it finishes, whether the load
        /// succeeds or fails.
        /// </summary>
        private bool isLoading = false;
        // Held while the configurations are looked up, loaded or removed.
        private readonly Lock loadLock = new();

        public SolutionConfigurations GetSolutionConfigurations(SilverSolution solution)
        {
            using Lock.Scope loading = loadLock.EnterScope();
            // The cache is created lazily on the first lookup.
            if (SolutionsConfigurations == null)
            {
                SolutionsConfigurations = new Dictionary<string, SolutionConfigurations>();
            }
            while (isLoading)
            {
                // wait for loading to finish
            }
            if (SolutionsConfigurations.ContainsKey(solution.Configuration.ID))
            {
                // A cache hit returns the same instance every time, so all callers share one
                // configuration object and see each other's changes.
                return SolutionsConfigurations[solution.Configuration.ID];
            }

            isLoading = true;

            try
            {
                SolutionConfigurations solutionConfigurations = new SolutionConfigurations();
                // For example, a SolutionFileName of "Solution.xml" gives
                // ApplicationDirectory/Xml/Solution.json; Replace is case-sensitive, so ".XML"
                // would be left unchanged.
                string solutionPath = Path.Combine(solution.Configuration.ApplicationDirectory, "Xml", solution.ConfigurationManager.Settings.SolutionFileName.Replace(".xml", ".json"));

                // Creating an empty file lets ReadAllText succeed; the stream is disposed
                // immediately so the file is not held open.
                if (!File.Exists(solutionPath))
                {
                    // Make File
                    using (FileStream fs = new FileStream(solutionPath, FileMode.Create, FileAccess.Write, FileShare.Read)) { }
                }

                string jsonContent = File.ReadAllText(solutionPath);

                // An empty file yields a fresh, default SolutionConfigurations with no tracker
                // attached.
                if (jsonContent.Length > 0)
                {
                    solutionConfigurations = JsonConvert.DeserializeObject<SolutionConfigurations>(jsonContent, jsonSettings);
                    // A single tracker is attached to the root object and to every item in its
                    // five collections.
                    ChangeTracker tracker = new();
                    solutionConfigurations.AttachTracker(tracker);
                    foreach (var action in solutionConfigurations.Actions)
                    {
                        action.AttachTracker(tracker);
                    }
                    foreach (var gridLayout in solutionConfigurations.BusinessEntityGridLayouts)
                    {
                        gridLayout.AttachTracker(tracker);
                    }
                    foreach (var card in solutionConfigurations.BusinessEntityCards)
                    {
                        card.AttachTracker(tracker);
                    }
                    foreach (var styling in solutionConfigurations.CustomStylings)
                    {
                        styling.AttachTracker(tracker);
                    }
                    foreach (var dashboardLayout in solutionConfigurations.UserDashboardLayouts)
                    {
                        dashboardLayout.AttachTracker(tracker);
                    }
                }

                // This second check decides between replacing an existing entry and adding a new
                // one.
                if (SolutionsConfigurations.ContainsKey(solution.Configuration.ID))
                {
                    SolutionsConfigurations[solution.Configuration.ID] = solutionConfigurations;
                }
                else
                {
                    SolutionsConfigurations.Add(solution.Configuration.ID, solutionConfigurations);
                }
                isLoading = false;
                return solutionConfigurations;
            }
            catch (Exception)
            {
                // Clears the flag before rethrowing; nothing is cached, so the next call tries the
                // load again.
                isLoading = false;
                throw;
            }
        }

        /// <summary>
        /// When no configurations are passed, the cached or freshly loaded instance is written back
        /// unchanged.
        /// </summary>
        public void SaveSolutionConfigurations(SilverSolution solution, SolutionConfigurations solutionConfigurations)
        {
            if (solutionConfigurations == null)
            {
                solutionConfigurations = GetSolutionConfigurations(solution);
            }
            // Builds the same path the loader reads from, so the saved file is the one loaded next
            // time.
            string solutionPath = Path.Combine(solution.Configuration.ApplicationDirectory, "Xml", solution.ConfigurationManager.Settings.SolutionFileName.Replace(".xml", ".json"));
            string jsonString = JsonConvert.SerializeObject(solutionConfigurations, jsonSettings);
            File.WriteAllText(solutionPath, jsonString);
            solution.ReloadBuildingConfiguration();
            // Dropping the cache entry after writing makes the next GetSolutionConfigurations read
            // the saved file and attach a fresh tracker.
            RemoveCache(solution);
        }
    }
}
