/*
 * Builds the list of ActionVariables for one method call by matching each declared method input to
 * the caller's parameter of the same name. For each input, Resolve checks the types, takes the
 * caller's value through resolveExplicitValue, and for an optional input with no value falls back
 * to resolveDefaultValue. It then turns Number strings into calculated values through IMathService
 * and Boolean strings into bools. Only values that came from a default go through
 * ValidateDefaultValue's per-type checks. Every failure surfaces as an InvalidOperationException
 * naming the input, except bool parsing, which throws its own FormatException.
 */
using System.Globalization;
using Newtonsoft.Json.Linq;
using Silver.Core;
using Silver.Models.Actions;

namespace Silver.Services;

/// <summary>
/// Normalizes and validates method inputs in one central execution path.
/// </summary>
internal static class MethodInputResolver
{
    /// <summary>
    /// The result has one entry per declared input, in the method's declaration order. Caller
    /// parameters that match no declared input are ignored, and each delegate runs at most once per
    /// input.
    /// </summary>
    public static List<ActionVariable> Resolve(
        MethodAction method,
        MethodCallerAction caller,
        Func<ActionVariableDynamicMeta, MethodInputResolution> resolveExplicitValue,
        Func<ActionVariableMeta, MethodInputResolution> resolveDefaultValue,
        IMathService mathService)
    {
        List<ActionVariable> resolvedVariables = [];

        foreach (ActionVariableMeta input in method.RequiredIncomingVariablesMeta)
        {
            // Names match by exact, case-sensitive comparison, and SingleOrDefault throws if the
            // caller lists the same name twice.
            ActionVariableDynamicMeta? callerParameter = caller.RequiredParameters.SingleOrDefault(parameter =>
                string.Equals(parameter.Name, input.Name, StringComparison.Ordinal));

            // Type agreement is only checked when the caller actually supplies the parameter.
            if (callerParameter is not null && callerParameter.Type != input.Type)
            {
                throw new InvalidOperationException(
                    $"Method input '{input.Name}' expects type '{input.Type}', " +
                    $"but the caller supplies '{callerParameter.Type}'.");
            }

            // resolveExplicitValue may itself report nothing provided, so a listed parameter can
            // still count as omitted.
            MethodInputResolution resolution = callerParameter is null
                ? MethodInputResolution.Omitted
                : resolveExplicitValue(callerParameter);

            // This check runs before any default is considered, so a required input's default is
            // never used.
            if (!resolution.IsProvided && input.IsRequired)
            {
                throw new InvalidOperationException(
                    $"Required method input '{input.Name}' was omitted.");
            }

            bool usedDefaultValue = false;
            // An optional omitted input with no default value skips this block and ends up as null
            // below.
            if (!resolution.IsProvided && input.DefaultValue?.Value is not null)
            {
                if (method.TryGetDefaultReferencedInput(input, out string? referencedInput))
                {
                    throw new InvalidOperationException(
                        $"Default value for method input '{input.Name}' cannot " +
                        $"reference method input '{referencedInput}'.");
                }

                // The type is checked before resolveDefaultValue is called, so unsupported types
                // never reach the delegate.
                if (!ActionVariableMeta.SupportsMethodInputDefault(input.Type))
                {
                    throw new InvalidOperationException(
                        $"Method input '{input.Name}' of type '{input.Type}' " +
                        "does not support a default value.");
                }

                resolution = resolveDefaultValue(input);
                usedDefaultValue = true;
            }

            // Runs for explicit and default values alike, before validation, so a default such as
            // "2*3" on a Number input is validated as its calculated result.
            resolution = EvaluateNumberExpression(input, resolution, mathService);
            // bool.Parse accepts only "true" or "false" (case-insensitive, surrounding whitespace
            // allowed) and throws FormatException for any other text.
            if (input.Type == ActionVariableTypes.Boolean && resolution.Value is string flag)
            {
                resolution = MethodInputResolution.Provided(bool.Parse(flag));
            }

            // Explicit caller values get no per-type validation here, only the parameter type
            // check above.
            if (usedDefaultValue)
            {
                ValidateDefaultValue(input, resolution);
            }

            // Every declared input still produces a variable, even when omitted without a default.
            if (!resolution.IsProvided)
            {
                resolution = MethodInputResolution.Provided(null);
            }

            // Catches required inputs whose explicit value, or calculated expression result, is
            // null.
            if (input.IsRequired && resolution.Value is null)
            {
                throw new InvalidOperationException(
                    $"Required method input '{input.Name}' evaluated to null.");
            }

            resolvedVariables.Add(new ActionVariable(
                caller,
                input.Name,
                resolution.Value,
                input.Type.GetValueOrDefault()));
        }

        return resolvedVariables;
    }

    /// <summary>
    /// Only a provided, non-null string on a Number input is calculated; numbers already in numeric
    /// form and all other types pass through unchanged.
    /// </summary>
    private static MethodInputResolution EvaluateNumberExpression(
        ActionVariableMeta input,
        MethodInputResolution value,
        IMathService mathService)
    {
        if (!value.IsProvided ||
            value.Value is null ||
            input.Type != ActionVariableTypes.Number ||
            value.Value is not string expression)
        {
            return value;
        }

        var calculation = mathService.CalculateExpression(expression);
        // ResultObject may be null; a required input would then be rejected by Resolve's null
        // check.
        if (calculation.Result == SilverActionResult.SilverActionsResults.OK)
        {
            return MethodInputResolution.Provided(calculation.ResultObject);
        }

        // The first calculation error, if it has text, is appended to the generic message.
        string? error = calculation.Errors.FirstOrDefault()?.Message;
        string message =
            $"Method input '{input.Name}' contains an invalid number expression.";
        if (!string.IsNullOrWhiteSpace(error))
        {
            message = $"{message} {error}";
        }

        throw new InvalidOperationException(message);
    }

    /// <summary>
    /// Throws unless the default produced a non-null value whose form suits the input type: strings
    /// for Text and Select, numeric values or parsable strings for Number, and strings that parse
    /// as JSON or XML for Json and Xml.
    /// </summary>
    private static void ValidateDefaultValue(ActionVariableMeta input, MethodInputResolution value)
    {
        if (!value.IsProvided || value.Value is null)
        {
            throw new InvalidOperationException(
                $"Default value for method input '{input.Name}' did not produce a value.");
        }

        switch (input.Type)
        {
            case ActionVariableTypes.Text or ActionVariableTypes.Select:
                if (value.Value is not string)
                {
                    throw InvalidDefaultType(input);
                }
                break;
            case ActionVariableTypes.Number:
                if (!IsNumber(value.Value))
                {
                    throw InvalidDefaultType(input);
                }
                break;
            case ActionVariableTypes.Json:
                if (value.Value is not string json)
                {
                    throw InvalidDefaultType(input);
                }
                try
                {
                    JToken.Parse(json);
                }
                catch (Exception exception)
                {
                    throw InvalidDefaultType(input, exception);
                }
                break;
            case ActionVariableTypes.Xml:
                if (value.Value is not string xml)
                {
                    throw InvalidDefaultType(input);
                }
                try
                {
                    // With XmlResolver set to null, parsing fetches no external DTDs or entities;
                    // the document is loaded only to prove it is well formed.
                    System.Xml.XmlDocument document = new() { XmlResolver = null };
                    document.LoadXml(xml);
                }
                catch (Exception exception)
                {
                    throw InvalidDefaultType(input, exception);
                }
                break;
            // Any type without a case above is rejected here.
            default:
                throw new InvalidOperationException(
                    $"Method input '{input.Name}' of type '{input.Type}' " +
                    "does not support a default value.");
        }
    }

    /// <summary>
    /// Only tests the value; a numeric string stays a string. Invariant culture is tried first,
    /// then the current culture, so "1.234,5" fails invariant parsing but passes where the culture
    /// uses comma decimals and dot grouping.
    /// </summary>
    private static bool IsNumber(object value)
    {
        if (value is byte or sbyte or short or ushort or int or uint or
            long or ulong or float or double or decimal)
        {
            return true;
        }

        return value is string text &&
               (decimal.TryParse(
                    text,
                    NumberStyles.Number,
                    CultureInfo.InvariantCulture,
                    out _) ||
                decimal.TryParse(
                    text,
                    NumberStyles.Number,
                    CultureInfo.CurrentCulture,
                    out _));
    }

    /// <summary>
    /// Returns rather than throws, so callers write "throw InvalidDefaultType(...)". Parse failures
    /// are attached as the inner exception.
    /// </summary>
    private static InvalidOperationException InvalidDefaultType(
        ActionVariableMeta input,
        Exception? innerException = null)
    {
        return new InvalidOperationException(
            $"Default value for method input '{input.Name}' is not valid for type '{input.Type}'.",
            innerException);
    }
}
