using Silver.Configuration;

namespace Silver.Application;

// The running application with its solutions.
public class SilverApplication
{
    private static SilverApplication instance;

    public static SilverApplication Instance => instance ??= Load();

    public SilverApplicationConfiguration Configuration { get; set; }

    public List<SilverSolution> Solutions { get; set; } = new();

    private static SilverApplication Load() => throw new NotImplementedException();
}
