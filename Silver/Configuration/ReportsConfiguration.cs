namespace Silver.Configuration;

// The reports a solution's building defines.
public class ReportsConfiguration
{
}
