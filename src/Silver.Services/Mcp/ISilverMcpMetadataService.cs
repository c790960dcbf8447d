/*
 * Declares read-only metadata lookups for controllers and business entities. Names and summaries
 * come back as read-only lists. Full specifications are found by controller name or by business
 * entity name.
 */
using System.Collections.Generic;

namespace Silver.Services.Mcp
{
    public interface ISilverMcpMetadataService
    {
        IReadOnlyList<string> GetAvailableControllersNames();

        SilverMcpControllerSpecification GetController(string controllerName);

        IReadOnlyList<SilverMcpBusinessEntitySummary> GetAvailableBusinessEntities();

        SilverMcpBusinessEntitySpecification GetBusinessEntityByControllerName(string controllerName);

        SilverMcpBusinessEntitySpecification GetBusinessEntityByName(string businessEntityName);
    }
}
