using Silver.Configuration;
using Silver.Core;
using System.Collections.Generic;

namespace Silver.Services
{
    public interface IIndexButtonService
    {
        /// <summary>
        /// Settable container for error messages raised while loading buttons.
        /// </summary>
        Errors Errors { get; set; }

        /// <summary>
        /// Gets a list of index buttons
        /// </summary>
        /// <returns>List of groups and buttons</returns>
        List<IndexButton> GetIndexButtons();
    }
}
