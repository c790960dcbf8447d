/*
 * Gives a solution translated text. When built, it resolves the logged-in user and the current
 * solution. On first use it creates a translation provider from the solution's translations cache,
 * in the solution language or in the user's own language when one is set. Translate and
 * TranslateAsync go through that provider and return the term unchanged when no solution is
 * available. It also builds a report instance manager from the application's report definitions
 * that match the solution's template, and caches it on the solution.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Data.OleDb;
using System.Security.Cryptography;
using Silver.BusinessControllers;
using Silver.BusinessEntities;
using Silver.Core;
using Silver;
using Silver.Security;
using Silver.Application;
using Microsoft.Extensions.Configuration;
using System.Collections.Concurrent;
using System.Threading.Tasks;
using Silver.Configuration;

namespace Silver.Services
{
    public class LanguageService : ILanguageService
    {
        #region Variables
        private readonly ISolutionService _solutionService;
        /// <summary>
        /// Built once from the logged-in session, even when that session is null, and passed to the
        /// controller factory.
        /// </summary>
        private readonly AccessControllerNewFacade _acnf;
        /// <summary>
        /// Both flags come from the Translation configuration section. A missing key reads as
        /// false. They are passed unchanged to every GetTranslation call.
        /// </summary>
        private bool debugMode;
        private bool showTermId;
        private SilverCentralControllerFactory controllerFactory = null;
        private ITranslationProvider translation = null;
        #endregion Variables

        #region Properties
        public SilverCentralControllerFactory ControllerFactory
        {
            get
            {
                if (controllerFactory == null)
                {
                    controllerFactory = new SilverCentralControllerFactory(_acnf);
                }

                return controllerFactory;
            }
        }
        /// <summary>
        /// Can still return null after SetTranslation when no current solution can be found.
        /// </summary>
        public ITranslationProvider Translation
        {
            get
            {
                if (this.translation == null)
                    SetTranslation();

                return this.translation;
            }
        }
        public SilverUserSession USER_SESSION { get; set; }
        public SilverSolution Solution { get; set; }
        #endregion Properties

        #region Constructor
        public LanguageService(ISolutionService solutionService, IUserService userService,
            IAccessControllerNewFacadeFactory accessControllerNewFacadeFactory, IConfiguration config)
        {
            IConfigurationSection translationSection = config.GetSection("Translation");

            if (translationSection != null)
            {
                debugMode = translationSection.GetValue<bool>("debugMode");
                showTermId = translationSection.GetValue<bool>("showTermId");         
            }

            _solutionService = solutionService;
            this.USER_SESSION = userService.GetLoggedInUser();

            _acnf = accessControllerNewFacadeFactory.GetAccessControllerNewFacade(USER_SESSION);

            // Without a logged-in user the solution stays null here, and SetTranslation fetches it
            // later.
            if (USER_SESSION != null)
            {
                Solution = _solutionService.GetCurrentSolution();
            }
        }
        #endregion Constructor

        /// <summary>
        /// Runs only while translation is null, so the language picked here stays for the life of
        /// this instance. Example: solution language "en" with user code "nl" gives a provider for
        /// "nl", while an empty user code keeps "en".
        /// </summary>
        protected void SetTranslation()
        {
            if (Solution == null)
                Solution = _solutionService.GetCurrentSolution();

            // Check if the Solution is kindly SET
            if (Solution != null)
            {
                string lang = Solution.ConfigurationManager.Settings.SolutionLanguage;

                // Check the user session to see whether or not another language is set and if a user actually exists
                if (USER_SESSION != null && USER_SESSION.CurrentLanguageCode.Length > 0)
                    lang = USER_SESSION.CurrentLanguageCode;
                
                translation = new TranslationProvider(Solution.TranslationsCache, lang, this.Solution.ConfigurationManager.ConfigurationStore);

            }
        }
        /// <summary>
        /// Builds the manager once and caches it on the solution. The solution record is found by
        /// configuration name, and its template ID selects the report definitions, which are
        /// decrypted with a key derived from that ID. Solution must be set. If no definitions
        /// match, an empty manager is cached. If no record is found, nothing is cached, null is
        /// returned and the next call tries again.
        /// </summary>
        public ReportInstanceManager GetReportInstanceManager()
        {
            if(Solution.ReportInstanceManager == null)
            {
                var solutionController = ControllerFactory.SilverSolutionController;
                var solutionEntity = solutionController.SearchEntity(Solution.Configuration.Name);
                if(solutionEntity != null)
                {
                    // The cast throws if the template ID column does not hold a Guid.
                    Guid templateID = (Guid)solutionEntity.Data.Property(AccessControllerFacadeConstants.COLUMNNAME_SOLUTIONS_TEMPLATEID).Value;
                    var reportDefinitions = SilverApplication.Instance.ReportDefinitionsList.Find(p => p.TemplateID == templateID);
                    if (reportDefinitions != null)
                    {
                        ConfigurationEnricher enricher = new ConfigurationEnricher(Solution.Configuration.Name, Solution.ConfigurationManager.ConfigurationFile);
                        reportDefinitions.Decrypt(new Decryptor(SecurityUtils.GenerateKey(reportDefinitions.TemplateID, 1)));
                        Solution.ReportInstanceManager = new ReportInstanceManager(reportDefinitions, Solution.BuildingConfiguration.Reports, enricher);
                    }
                    else
                    {
                        Solution.ReportInstanceManager = new ReportInstanceManager();
                    }
                }
            }

            return Solution.ReportInstanceManager;
        }

        public string Translate(string term)
        {
            if (translation == null)
                SetTranslation();

            if (translation != null)
                return translation.GetTranslation(term, debugMode, showTermId);
            
            return term;
        }
        /// <summary>
        /// Runs the synchronous Translate on a thread-pool thread.
        /// </summary>
        public async Task<string> TranslateAsync(string term)
        {
            return await Task.Run(() => Translate(term));
        }        
    }
}
