/*
 * Turns a path into a full path. It throws when the path is blank, or when it is relative and no
 * root directory is set.
 */
namespace Silver.Configuration;

// Resolves the paths a solution's actions use: relative paths are taken from the solution's directory.
public class DirectoryManagement
{
    public DirectoryManagement()
    {
    }

    public DirectoryManagement(string rootDirectory)
    {
        RootDirectory = rootDirectory;
    }

    public string RootDirectory { get; set; }

    public string GetAbsolutePath(string path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            throw new ArgumentException("A path is required.", nameof(path));
        }

        if (Path.IsPathRooted(path))
        {
            return Path.GetFullPath(path);
        }

        if (string.IsNullOrWhiteSpace(RootDirectory))
        {
            throw new InvalidOperationException($"The relative path '{path}' needs the solution's directory, which is not set.");
        }

        // With RootDirectory "C:\sol", "data\a.xml" becomes "C:\sol\data\a.xml", and GetFullPath
        // also resolves "." and ".." segments.
        return Path.GetFullPath(Path.Combine(RootDirectory, path));
    }
}
