namespace Silver.Models;

// A package of solution parts, stored gzipped as Newtonsoft JSON with $type names from this assembly (PackageService).
// No caller in the services reads its contents.
public class SilverPackage
{
}
