/*
 * A plain list of lookup filters, with no members of its own.
 */
namespace Silver.Configuration;

public class SilverLookUpFilters : List<SilverLookUpFilter>
{
}
