/*
 * Loads the card set for the solution captured at construction from Cards.json in its application
 * directory, caches it and writes it back. GetSilverCards runs under loadLock and reuses the
 * cached cards unless a reload is forced or the solution ID differs from the one cached. A missing
 * file is created empty, and empty content yields a fresh SilverCards. Loaded business entity
 * cards are marked unchanged.
 */
using Newtonsoft.Json;
using Silver.Application;
using Silver.Core;
using Silver.Models.Template;
using Silver.BusinessControllers;
using Silver.Models;

namespace Silver.Services
{
    public class CardService : ICardService
    {
        public Errors Errors { get; set; }
        private readonly ISolutionService _solutionService;
        readonly JsonSerializerSettings jsonSettings;
        private bool isLoading;
        // Held while the cards are looked up or loaded.
        private readonly Lock loadLock = new();
        /// <summary>
        /// Captured once in the constructor; later changes to the current solution are not seen by
        /// this instance.
        /// </summary>
        private SilverSolution? currentSolution;
        private  SilverCards SilverCards { get; set; }
        /// <summary>
        /// Solution ID of the cached cards, or null before the first load.
        /// </summary>
        private string? cachedSolutionId;

        public CardService(ISolutionService solutionService, JsonSerializerSettings jsonSettings)
        {
            _solutionService = solutionService;
            this.jsonSettings = jsonSettings;
            this.currentSolution = _solutionService.GetCurrentSolution();
        }

        public SilverCards GetSilverCards(bool forceReload = false)
        {
            using Lock.Scope loading = loadLock.EnterScope();
            while (isLoading)
            {
                // Spin wait for the task to release the lock
            }

            Console.WriteLine("GetSilverCards");

            // If the cards are already loaded return them
            if (SilverCards != null && !forceReload && currentSolution!.Configuration!.ID == cachedSolutionId)
            {
                return SilverCards;
            }

            else
            {
                // Cleared again in finally, so an exception while reading or parsing does not
                // leave it set.
                isLoading = true;
                try
                {
                SilverCards = new SilverCards();
                string cardsPath = Path.Combine(currentSolution!.Configuration!.ApplicationDirectory, "Cards.json");

                // If the file doesn't exist create it.
                if (!File.Exists(cardsPath))
                {
                    // The stream is opened and closed at once, only so the following ReadAllText
                    // finds a file.
                    using (FileStream createStream = new FileStream(cardsPath, FileMode.Create, FileAccess.Write, FileShare.Read)) { }
                }

                string cardsContent = File.ReadAllText(cardsPath);
                if (cardsContent.Length > 0)
                {
                    // Uses the injected serializer settings. IsChanged is reset so freshly loaded
                    // cards read as unmodified.
                    SilverCards = JsonConvert.DeserializeObject<SilverCards>(cardsContent, jsonSettings);
                    foreach (var card in SilverCards.BusinessEntityCards)
                    {
                        card.IsChanged = false;
                    }
                }

                // Recorded only after a successful load, so a failed load is retried on the next
                // call.
                cachedSolutionId = currentSolution.Configuration.ID;
                isLoading = false;
                return SilverCards;
                }
                finally
                {
                    // A failed read must not leave the next caller waiting.
                    isLoading = false;
                }
            }
        }
        public async Task SaveSilverCards(SilverCards cards)
        {
            string cardsPath = Path.Combine(currentSolution!.Configuration!.ApplicationDirectory, "Cards.json");
            string json = JsonConvert.SerializeObject(cards, jsonSettings);
            // Overwrites the whole file outside loadLock and leaves the cached SilverCards as it
            // was.
            File.WriteAllText(cardsPath, json);
        }
    }
}
