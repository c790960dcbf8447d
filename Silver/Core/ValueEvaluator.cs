/*
 * Resolves prefixed expressions into values for a solution; since each Evaluate method checks only
 * its own prefix, a caller can try them in turn until one returns true. Each matching call
 * overwrites Value and Evaluated, while Errors only grows. Basement functions run as a one-row
 * query in the solution's OLE DB domain, after the connection string is decrypted with the
 * solution key.
 */
using Silver.Application;
using Silver.BusinessEntities;
using Silver.Configuration;
using Silver.Security;

namespace Silver.Core;

// Evaluates a configured value expression: "Basement:<function>" or "BasementCall:<name>" (EssenceTools.SystemDateTime()
// or a database function of the domain identified), "Constant:<text>" or "Security:<credential>". Each Evaluate… method returns false when the expression is not of its kind; when it is,
// it sets Evaluated and Value (or Errors) and returns true.
public class ValueEvaluator
{
    private const string BasementPrefix = "Basement:";
    private const string BasementCallPrefix = "BasementCall:";
    private const string ConstantPrefix = "Constant:";
    private const string SecurityPrefix = "Security:";
    private const string BusinessEntityPropertyPrefix = "BusinessEntityProperty:";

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
        // Prefixes are matched case-sensitively; a null expression or one with another prefix
        // leaves Evaluated unchanged.
        if (expression is null || !(expression.StartsWith(BasementPrefix) || expression.StartsWith(BasementCallPrefix)))
        {
            return false;
        }

        // "Basement:" carries the function itself; "BasementCall:" names a configured call, which
        // is looked up in the current solution's configuration, and the first nine characters of
        // its Function (the length of "Basement:") are cut off, e.g. "Basement:GETDATE()" gives
        // "GETDATE()".
        string function = expression.StartsWith(BasementPrefix)
            ? expression.Substring(BasementPrefix.Length)
            : BasementCallConfiguration.GetBasementCallConfiguration(Context.SolutionName, expression, Solution?.ConfigurationManager.ConfigurationFile)?
                .Function?.Substring(BasementPrefix.Length);
        // Set before the work, so a failure still reports the expression as handled, with the
        // message in Errors and Value unchanged.
        Evaluated = true;
        try
        {
            // A missing call gives null and therefore an error; the system time needs no database;
            // any other function needs an identifier for its domain.
            Value = function switch
            {
                null => throw new InvalidOperationException($"The solution has no basement call {expression}."),
                "EssenceTools.SystemDateTime()" => DateTime.Now,
                _ when string.IsNullOrEmpty(identifier) => throw new InvalidOperationException($"The basement function {function} needs a domain."),
                _ => Scalar(function, identifier)
            };
        }
        catch (Exception e) when (e is InvalidOperationException or System.Data.Common.DbException)
        {
            // Only InvalidOperationException and database errors are caught; any other exception
            // propagates with Evaluated already true.
            Errors.Add(new Error(e.Message));
        }

        return true;
    }

    /// <summary>
    /// Looked up again on each use, by the context's solution name.
    /// </summary>
    private SilverSolution Solution => SilverApplication.Instance.GetCurrentSolution(Context?.SolutionName);

    // The value of a database function (or expression) in the solution's OLE DB domain with this identifier.
    private object Scalar(string function, string identifier)
    {
        // The domain is matched by exact identifier; a missing domain or solution throws
        // InvalidOperationException, which EvaluateBasementCall records in Errors.
        string encrypted = Solution?.Configuration.Domains.OleDB.Find(d => d.Identifier == identifier)?.ConnectionString ??
            throw new InvalidOperationException($"The solution has no OLE DB domain {identifier}.");
        // Connection strings are stored encrypted with a key derived from the solution ID, so they
        // are decrypted before use.
        string connectionString = new Decryptor(SecurityUtils.GenerateKey(Solution.Configuration.ID, 1)).Decrypt(encrypted);
        // The function text goes straight into the SQL, e.g. "GETDATE()" runs SELECT GETDATE() AS
        // BASEMENTVALUE, and that column of the first row is the value.
        return BusinessEntityStore.Read(connectionString, "SELECT " + function + " AS BASEMENTVALUE")[0]["BASEMENTVALUE"];
    }

    public bool EvaluateBasementCall(BasementCallConfiguration basementCall, string domain, string identifier)
    {
        // A null configuration counts as no expression; otherwise its Function goes through the
        // string overload.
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

        // Everything after the prefix is kept as it is, e.g. "Constant:42" gives the string "42",
        // not a number.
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
        // Matched case-sensitively by MappingPropertyName; a null context gives a null property
        // and so the not-found error.
        BusinessEntityProperty property = Context?.SecurityProperties.Find(x => x.MappingPropertyName == name);
        if (property is null)
        {
            Errors.Add(new Error($"Security property '{name}' not found."));
        }
        else
        {
            Value = property.Value;
        }

        // True even when the property was missing, so callers must check Errors.
        Evaluated = true;
        return true;
    }

    // A property of the business entity the expression is evaluated for.
    public bool EvaluateBusinessEntityProperty(string expression)
    {
        if (expression is null || !expression.StartsWith(BusinessEntityPropertyPrefix))
        {
            return false;
        }

        // The context carries no business entity.
        Errors.Add(new Error($"There is no business entity to read '{expression.Substring(BusinessEntityPropertyPrefix.Length)}' from."));
        // The expression is claimed and reported as an error; Value is left as it was.
        Evaluated = true;
        return true;
    }
}
