using Silver.Application;
using Silver.Models;

namespace Silver.Services;

// Service to manage packages and the packages folder.

public interface IPackageService
{
    /// <summary>
    /// De-compress a silver package and return it.
    /// </summary>
    /// <param name="bytes">The package to decompress.</param>
    /// <returns>The decompressed package.</returns>
    SilverPackage DeCompressPackage(byte[] bytes);

    /// <summary>
    /// Counterpart of DeCompressPackage, which takes these bytes back.
    /// </summary>
    byte[] GetCompressedPackage(SilverPackage package);

    /// <summary>
    /// Returns a list of default packages from the packages folder.
    /// </summary>
    /// <returns>A list of default packages from the packages folder.</returns>
    Task<List<SilverPackage>> GetDefaultPackages();
}
