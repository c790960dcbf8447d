/*
 * Sort direction of a runtime order property; Descending sorts DESC, any other value ASC.
 */
namespace Silver.BusinessEntities;

public enum OrderPropertyDefaultSortOrder
{
    Ascending,
    Descending
}
