/*
 * Input settings of a property: read-only, fixed or by method, and currency marking.
 */
using Silver.Models.Actions;

namespace Silver.BusinessEntities;

public class BusinessEntityPropertyInput
{
    public bool ReadOnly { get; set; }

    public MethodCallerAction ReadOnlyMethod { get; set; }

    public bool IsCurrency { get; set; }
}
