using Silver.Configuration;

namespace Silver.Application;

// A loaded solution: its settings and its configuration XML.
public class SilverSolution
{
    public SilverSolutionConfiguration Configuration { get; set; }

    public SilverConfigurationManager ConfigurationManager { get; set; }
}
