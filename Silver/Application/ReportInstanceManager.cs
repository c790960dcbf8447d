using Silver.Configuration;

namespace Silver.Application;

// Manages the report instances of a solution, from its template's report definitions and its building's reports.
public class ReportInstanceManager
{
    public ReportInstanceManager()
    {
    }

    public ReportInstanceManager(ReportDefinitions definitions, ReportsConfiguration reports, ConfigurationEnricher enricher)
    {
        Definitions = definitions;
    }

    // The template's report definitions, decrypted; null for a solution without them.
    public ReportDefinitions Definitions { get; }
}
