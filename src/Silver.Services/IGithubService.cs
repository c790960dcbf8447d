using Octokit;
using Silver.Models;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;

namespace Silver.Services;

/// <summary>
/// Returns issues as Octokit Issue objects.
/// </summary>
public interface IGithubService
{
    /// <summary>
    /// Gets a list of issues from the repository.
    /// </summary>
    /// <returns>List of issues from the repository.</returns>
    Task<List<Issue>> GetClientIssues();
}
