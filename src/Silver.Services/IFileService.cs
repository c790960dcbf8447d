using System.Threading.Tasks;
using Silver.Application;
using Silver.Core;
using Silver.Models;

namespace Silver.Services;

/// <summary>
/// Async lookup of file content by string id.
/// </summary>
public interface IFileService
{
    /// <summary>
    /// Gets file by its id, if possible.
    /// </summary>
    /// <param name="id">Id of the file to get.</param>
    /// <returns>File content model.</returns>
    Task<FileContentModel> GetFileById(string id);
}
