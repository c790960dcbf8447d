/*
 * Declares reading layouts, with an optional forced reload, and saving them asynchronously.
 */
using Silver.Core;
using Silver.Models.Layouts;
using System.Threading.Tasks;

namespace Silver.Services
{
    public interface ILayoutService
    {
        Errors Errors { get; set; }

        SilverLayouts GetSilverLayouts(bool forceReload = false);

        Task SaveSilverLayouts(SilverLayouts layouts);
    }
}
