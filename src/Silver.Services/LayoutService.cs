using System;
using System.IO;
using System.Net.NetworkInformation;
using Newtonsoft.Json;
using Silver.Application;
using Silver.Models.Layouts;
using Silver.Core;
using System.Linq;
using System.Threading.Tasks;
using Silver.Models.EditModel;
using Silver.Models;

namespace Silver.Services
{
	/// <summary>
	/// Reads and writes Layouts.json in the solution's application directory. Loaded layouts are
	/// cached against the solution's configuration ID.
	/// </summary>
	public class LayoutService : ILayoutService
	{
		private Models.Layouts.SilverLayouts SilverLayouts { get; set; }
		public Errors Errors { get; set; }
		private readonly ISolutionService _solutionService;
		private readonly JsonSerializerSettings jsonSettings;
		private bool isLoading;
        // Held while the layouts are looked up or loaded.
        private readonly Lock loadLock = new();
		private SilverSolution currentSolution;
        private string cachedSolutionId;

        public LayoutService(ISolutionService solutionService, JsonSerializerSettings jsonSettings)
        {
            _solutionService = solutionService;
            this.jsonSettings = jsonSettings;
            // The solution is fixed at construction; only its configuration ID is re-read on each
            // call.
            currentSolution = _solutionService.GetCurrentSolution();
		}

        public SilverLayouts GetSilverLayouts(bool forceReload = false)
        {
            using Lock.Scope loading = loadLock.EnterScope();
            // If the layouts are loading, wait for them to finish
            while (isLoading)
            {
            }

            System.Console.WriteLine("GetSilverLayouts");

            // If the SilverLayouts are already loaded, return them
            if (SilverLayouts != null && forceReload == false && currentSolution.Configuration.ID == cachedSolutionId)
            {
                // Passing forceReload rereads the file even when the cache matches.
                return SilverLayouts;
            }

            // Start loading
            isLoading = true;

            try
            {
                // Create a new SilverLayouts object
                SilverLayouts = new SilverLayouts();

                // Construct the file path
                string layoutsPath = Path.Combine(currentSolution.Configuration.ApplicationDirectory, "Layouts.json");

                // If the file doesn't exist, create it
                if (!File.Exists(layoutsPath))
                {
                    // An empty file is created so the read below succeeds. Empty content leaves a
                    // new, empty SilverLayouts.
                    using (FileStream fileStream = new FileStream(layoutsPath, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                    }
                }

                // Retrieve the JSON data from the file
                string jsonData = File.ReadAllText(layoutsPath);

                // If there is JSON data, deserialize it into a SilverLayouts object
                if (jsonData.Length > 0)
                {
                    SilverLayouts = JsonConvert.DeserializeObject<SilverLayouts>(jsonData, jsonSettings);

                    //Attach changetrackers
                    foreach (SilverLayout layout in SilverLayouts.Layouts)
                    {
                        // Each loaded layout gets its own new ChangeTracker.
                        layout.AttachTracker(new Silver.Models.EditModel.ChangeTracker(), true);
                    }
                }

                // The ID is recorded only after a successful read. If loading throws, the next
                // call loads again.
                cachedSolutionId = currentSolution.Configuration.ID;
            }
            finally
            {
                // The flag is cleared even when loading throws.
                isLoading = false;
            }

            // Return the SilverLayouts object
            return SilverLayouts;
        }
        /// <summary>
        /// The whole file is overwritten. The cached SilverLayouts is not replaced, so
        /// GetSilverLayouts returns the earlier object unless forceReload is passed.
        /// </summary>
        public async Task SaveSilverLayouts(SilverLayouts layouts)
        {
            // Construct the file path
            string layoutsPath = Path.Combine(currentSolution.Configuration.ApplicationDirectory, "Layouts.json");

            // Serialize the layouts into JSON format
            string jsonString = JsonConvert.SerializeObject(layouts, jsonSettings);

            // Save the JSON string into a Layouts.json file
            File.WriteAllText(layoutsPath, jsonString);
        }

	}
}
