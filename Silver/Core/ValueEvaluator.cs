using Silver.BusinessEntities;
using Silver.Configuration;

namespace Silver.Core;

// Evaluates a configured value expression: "Basement:<function>" or "BasementCall:<name>", "Constant:<text>"
// or "Security:<credential>". Each Evaluate… method returns false when the expression is not of its kind; when it is,
// it sets Evaluated and Value (or Errors) and returns true.
public class ValueEvaluator
{
    private const string BasementPrefix = "Basement:";
    private const string BasementCallPrefix = "BasementCall:";
    private const string ConstantPrefix = "Constant:";
    private const string SecurityPrefix = "Security:";

    public ValueEvaluator(ValueEvaluatorContext context)
    {
        Context = context;
    }

    public ValueEvaluatorContext Context { get; }

    public bool Evaluated { get; private set; }

    public object Value { get; private set; }

    public Errors Errors { get; } = new();

    public bool EvaluateBasementCall(string expression, string domain, string identifier)
    {
        if (expression is null || !(expression.StartsWith(BasementPrefix) || expression.StartsWith(BasementCallPrefix)))
        {
            return false;
        }

        // Running basement functions is part of the product's runtime that this project does not have yet.
        throw new NotImplementedException();
    }

    public bool EvaluateBasementCall(BasementCallConfiguration basementCall, string domain, string identifier)
    {
        if (basementCall is null)
        {
            return false;
        }

        return EvaluateBasementCall(basementCall.Function, domain, identifier);
    }

    public bool EvaluateConstant(string expression)
    {
        if (expression is null || !expression.StartsWith(ConstantPrefix))
        {
            return false;
        }

        Value = expression.Substring(ConstantPrefix.Length);
        Evaluated = true;
        return true;
    }

    public bool EvaluateSecurityProperty(string expression)
    {
        if (expression is null || !expression.StartsWith(SecurityPrefix))
        {
            return false;
        }

        string name = expression.Substring(SecurityPrefix.Length);
        BusinessEntityProperty property = Context?.SecurityProperties.Find(x => x.MappingPropertyName == name);
        if (property is null)
        {
            Errors.Add(new Error($"Security property '{name}' not found."));
        }
        else
        {
            Value = property.Value;
        }

        Evaluated = true;
        return true;
    }

    // A property of the business entity the expression is evaluated for.
    public bool EvaluateBusinessEntityProperty(string expression)
    {
        if (expression is null)
        {
            return false;
        }

        throw new NotImplementedException();
    }
}
