/*
 * A list of business entity properties, kept as its own type.
 */
namespace Silver.BusinessEntities;

public class BusinessEntityProperties : List<BusinessEntityProperty>
{
}
