using Silver.Models.Actions;

namespace Silver.Models.EditModel.BusinessEntity;

// Method actions that validate a business entity property.
public class Validators
{
    public MethodCallerAction RequiredFieldMethod { get; set; }

    public MethodCallerAction ServerValidationMethod { get; set; }
}
