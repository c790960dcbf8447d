/*
 * Contract for loading, caching and saving a solution's card set, with collected errors.
 */
using Silver.Core;
using Silver.Models.Template;
namespace Silver.Services
{
    public interface ICardService
    {
        Errors Errors { get; set; }
        SilverCards GetSilverCards(bool forceReload = false);
        Task SaveSilverCards(SilverCards cards);
    }
}
