// Stand-in for Jace.CalculationEngine (Jace is not served): Jace's formula language evaluated by NCalc (NCalcSync).
using System.Globalization;
using System.Text;
using NCalc;

namespace Jace;

/// <summary>
/// Only the parameterless engine is imitated. Jace's constructors that take a culture, execution
/// mode, cache or case options, and its AddFunction and AddConstant, are absent here.
/// </summary>
public class CalculationEngine
{
    private static readonly Dictionary<string, double> Constants = new()
    {
        ["e"] = Math.E,
        ["pi"] = Math.PI
    };

    // Jace's built-in functions; Jace computes in doubles and reads a non-zero condition as true.
    private static readonly Dictionary<string, (int Arguments, Func<double[], double> Body)> Functions = new()
    {
        ["sin"] = (1, a => Math.Sin(a[0])),
        ["cos"] = (1, a => Math.Cos(a[0])),
        ["csc"] = (1, a => 1 / Math.Sin(a[0])),
        ["sec"] = (1, a => 1 / Math.Cos(a[0])),
        ["asin"] = (1, a => Math.Asin(a[0])),
        ["acos"] = (1, a => Math.Acos(a[0])),
        ["tan"] = (1, a => Math.Tan(a[0])),
        ["cot"] = (1, a => 1 / Math.Tan(a[0])),
        ["atan"] = (1, a => Math.Atan(a[0])),
        ["acot"] = (1, a => Math.Atan(1 / a[0])),
        ["loge"] = (1, a => Math.Log(a[0])),
        ["log10"] = (1, a => Math.Log10(a[0])),
        ["logn"] = (2, a => Math.Log(a[0], a[1])),
        ["sqrt"] = (1, a => Math.Sqrt(a[0])),
        ["abs"] = (1, a => Math.Abs(a[0])),
        ["if"] = (3, a => a[0] != 0 ? a[1] : a[2]),
        ["ifless"] = (4, a => a[0] < a[1] ? a[2] : a[3]),
        ["ifmore"] = (4, a => a[0] > a[1] ? a[2] : a[3]),
        ["ifequal"] = (4, a => a[0] == a[1] ? a[2] : a[3]),
        ["ceiling"] = (1, a => Math.Ceiling(a[0])),
        ["floor"] = (1, a => Math.Floor(a[0])),
        ["truncate"] = (1, a => Math.Truncate(a[0])),
        ["round"] = (1, a => Math.Round(a[0])),
        ["max"] = (-1, a => a.Max()),
        ["min"] = (-1, a => a.Min()),
        ["avg"] = (-1, a => a.Average()),
        ["median"] = (-1, Median),
        ["sum"] = (-1, a => a.Sum()),
        ["random"] = (0, _ => Random.Shared.NextDouble())
    };

    public double Calculate(string formulaText) => Calculate(formulaText, new Dictionary<string, double>());

    public double Calculate(string formulaText, IDictionary<string, double> variables)
    {
        if (string.IsNullOrWhiteSpace(formulaText))
            throw new ArgumentNullException(nameof(formulaText));
        ArgumentNullException.ThrowIfNull(variables);

        // Jace matches variable and function names case-insensitively.
        var values = new Dictionary<string, double>(Constants);
        foreach (var (name, value) in variables)
        {
            var key = name.ToLowerInvariant();
            if (Constants.ContainsKey(key) || Functions.ContainsKey(key))
                throw new ArgumentException($"The name \"{name}\" is a reserved variable name that cannot be overwritten.", nameof(variables));
            values[key] = value;
        }

        // Numbers are read with the invariant culture, and every call parses the formula anew.
        // Jace's parameterless engine reads numbers with the current culture and caches each
        // formula it builds.
        var expression = new Expression(Translate(formulaText), CultureInfo.InvariantCulture)
        {
            Options = ExpressionOptions.AllowBooleanCalculation | ExpressionOptions.NoCache
        };
        foreach (var (name, value) in values)
            expression.Parameters[name] = value;
        foreach (var (name, function) in Functions)
        {
            var (arity, body) = function;
            expression.Functions[name] = data =>
            {
                if (arity >= 0 && data.Count != arity)
                    throw new ArgumentException($"The function \"{name}\" expects {arity} argument(s) but was given {data.Count}.");
                if (arity < 0 && data.Count == 0)
                    throw new ArgumentException($"The function \"{name}\" expects at least one argument.");
                var arguments = new double[data.Count];
                for (var i = 0; i < arguments.Length; i++)
                    arguments[i] = Convert.ToDouble(data.Evaluate(i), CultureInfo.InvariantCulture);
                return body(arguments);
            };
        }

        var result = expression.Evaluate();
        return result switch
        {
            null => throw new ArgumentException("The formula \"" + formulaText + "\" gives no value."),
            bool flag => flag ? 1.0 : 0.0,
            _ => Convert.ToDouble(result, CultureInfo.InvariantCulture)
        };
    }

    // Rewrites Jace's syntax into NCalc's: `^` is power, every number is a double, names are lower case and a name
    // not followed by `(` is a variable (bracketed, so that NCalc keywords such as `and` or `in` stay variables).
    private static string Translate(string formula)
    {
        var text = new StringBuilder(formula.Length + 16);
        for (var i = 0; i < formula.Length;)
        {
            var c = formula[i];
            if (char.IsDigit(c) || (c == '.' && i + 1 < formula.Length && char.IsDigit(formula[i + 1])))
            {
                var start = i;
                var isInteger = true;
                while (i < formula.Length && (char.IsDigit(formula[i]) || formula[i] == '.'))
                {
                    isInteger &= formula[i] != '.';
                    i++;
                }
                if (i + 1 < formula.Length && (formula[i] == 'e' || formula[i] == 'E')
                    && (char.IsDigit(formula[i + 1]) || ((formula[i + 1] == '-' || formula[i + 1] == '+') && i + 2 < formula.Length && char.IsDigit(formula[i + 2]))))
                {
                    isInteger = false;
                    i += 2;
                    while (i < formula.Length && char.IsDigit(formula[i]))
                        i++;
                }
                text.Append(formula, start, i - start);
                if (isInteger)
                    text.Append(".0");
            }
            else if (char.IsLetter(c) || c == '_')
            {
                var start = i;
                while (i < formula.Length && (char.IsLetterOrDigit(formula[i]) || formula[i] == '_'))
                    i++;
                var name = formula[start..i].ToLowerInvariant();
                var next = i;
                while (next < formula.Length && char.IsWhiteSpace(formula[next]))
                    next++;
                if (next < formula.Length && formula[next] == '(')
                {
                    if (!Functions.ContainsKey(name))
                        throw new ArgumentException($"The function \"{name}\" is not defined.");
                    text.Append(name);
                }
                else
                {
                    text.Append('[').Append(name).Append(']');
                }
            }
            else if (c == '^')
            {
                text.Append("**");
                i++;
            }
            else if (c is '[' or ']' or '\'' or '"' or '{' or '}' or '#')
            {
                throw new ArgumentException($"Unexpected character '{c}' at position {i} of the formula.");
            }
            else
            {
                text.Append(c);
                i++;
            }
        }
        return text.ToString();
    }

    private static double Median(double[] values)
    {
        var sorted = values.OrderBy(v => v).ToArray();
        var middle = sorted.Length / 2;
        return sorted.Length % 2 == 1 ? sorted[middle] : (sorted[middle - 1] + sorted[middle]) / 2;
    }
}
