/*
 * Tests for the value evaluator service, run as the logged-in admin against the Customer entity
 * with key "1". The tests cover parameter values, `$$…$$` template expansion, prefixed expression
 * evaluation and typed condition checks. Each test gets its scope, service and entity from the
 * shared helper and disposes the scope when done.
 */
using Microsoft.Extensions.DependencyInjection;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models.Actions;
using Silver.Models.EditModel.CopyAction;
using Silver.Models.SilverModels;
using Xunit;

namespace Silver.Services.Tests;

// Jobs C: parameter values, $$…$$ templates, system functions, evaluation and conditions.
[Collection(nameof(GlobalConfiguration))]
public class ValueEvaluatorServiceTests
{
    /// <summary>
    /// Logs in as admin, loads Customer "1" through the controller service and resolves the
    /// evaluator from the same scope, so the evaluator sees that user. The caller owns the returned
    /// scope and must dispose it.
    /// </summary>
    private static async Task<(IServiceScope Scope, IValueEvaluatorService Values, IBusinessEntity Acme)> Values()
    {
        IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        IBusinessEntity acme = (await scope.ServiceProvider.GetRequiredService<IControllerService>().GetSbeAsync("Customer", "1")).Data;
        return (scope, scope.ServiceProvider.GetRequiredService<IValueEvaluatorService>(), acme);
    }

    [Fact]
    public async Task EachParameterTypeGivesItsValue()
    {
        (IServiceScope scope, IValueEvaluatorService values, IBusinessEntity acme) = await Values();
        using (scope)
        {
            // A Constant parameter returns its Value unchanged, while a Security parameter treats
            // Value as the name of a property of the current user.
            Assert.Equal("text", values.GetParameterValue(new SilverParameter { Value = "text", ParameterType = SilverParameterType.Constant }, acme));
            Assert.Equal("admin@demo.local", values.GetParameterValue(new SilverParameter { Value = "EMAIL", ParameterType = SilverParameterType.Security }, acme));
            // An unknown security property yields null rather than throwing.
            Assert.Null(values.GetParameterValue(new SilverParameter { Value = "NOPE", ParameterType = SilverParameterType.Security }, acme));
            Assert.Equal("Acme", values.GetParameterValue(new SilverParameter { Value = "Name", ParameterType = SilverParameterType.BusinessEntityProperty }, acme));
            // The expected text shows that the entity passed in can be reached as `Local:Customer`
            // inside a template.
            Assert.Equal("Acme in Utrecht", values.GetParameterValue(new SilverParameter
            {
                Value = "$$Local:Customer.Properties.Name$$ in $$Local:Customer.Properties.City$$", ParameterType = SilverParameterType.ParameterTemplate
            }, acme));
            // A DataValue parameter also comes back as the raw string.
            Assert.Equal("raw", values.GetParameterValue(new SilverParameter { Value = "raw", ParameterType = SilverParameterType.DataValue }, acme));
        }
    }

    [Fact]
    public async Task TemplatesReadVariablesEntitiesEnvironmentSecretsAndSystemFunctions()
    {
        (IServiceScope scope, IValueEvaluatorService values, IBusinessEntity acme) = await Values();
        using (scope)
        {
            BaseAction action = new();
            // The variables cover three types: a number, an entity whose properties are read
            // through `.Properties`, and a plain list.
            action.LocalVariables.Add(new ActionVariable(action, "Local:Total", 3, ActionVariableTypes.Number));
            action.LocalVariables.Add(new ActionVariable(action, "Local:Customer", acme, ActionVariableTypes.BusinessEntity));
            action.LocalVariables.Add(new ActionVariable(action, "Local:Tags", new List<string> { "a", "b" }, ActionVariableTypes.Other));
            // `Local:Tags.Count` reads a member of the list value and gives 2. The unresolved
            // `Local:Missing` token is left in the output as written.
            Assert.Equal("3 Acme 2 Demo Ltd s3cr3t-api-key EU admin@demo.local 1 $$Local:Missing$$",
                values.GetParameterValue("$$Local:Total$$ $$Local:Customer.Properties.Name$$ $$Local:Tags.Count$$ $$Env:CompanyName$$ " +
                    "$$Secret:ApiKey$$ $$AppEnv:Region$$ $$Security:EMAIL$$ $$Security:UserControllerID$$ $$Local:Missing$$", action));

            // System functions take comma-separated arguments in brackets. For example,
            // FormatNumber turns 1234.5 with pattern 0.00 into 1234.50.
            Assert.Equal("abc 1234.50", values.GetParameterValue("$$System:Lower[ABC]$$ $$System:FormatNumber[1234.5,0.00]$$", action));
            // Unlike an unknown local variable, an unknown security property expands to an empty
            // string, leaving only the brackets.
            Assert.Equal("[]", values.GetParameterValue("[$$Security:NOPE$$]", action));
            // This scope is created without a login.
            using (IServiceScope anonymous = SampleApplication.CreateScope())
            {
                // Without a user, roles and security properties are empty.
                Assert.Equal("[  ]", anonymous.ServiceProvider.GetRequiredService<IValueEvaluatorService>().GetParameterValue("[$$Roles:Sales$$ $$Security:EMAIL$$ $$Security:UserControllerID$$]", action));
            }
            // NewGuid is random, so only its format is checked.
            Assert.True(Guid.TryParse(values.GetParameterValue("$$System:NewGuid$$", action), out _));
            Assert.Equal(DateTime.Now.Year.ToString(), values.GetParameterValue("$$System:DateTimeNow[yyyy]$$", action));
            // Decrypting with the same key must return the original text.
            string encrypted = values.GetParameterValue("$$System:Encrypt[hello,key1]$$", action);
            Assert.Equal("hello", values.GetParameterValue($"$$System:Decrypt[{encrypted},key1]$$", action));
        }
    }

    [Fact]
    public async Task EvaluateReadsConstantsSecurityAndBasementCalls()
    {
        (IServiceScope scope, IValueEvaluatorService values, _) = await Values();
        using (scope)
        {
            // Evaluate takes a prefix, a colon and a name.
            Assert.Equal("fixed", values.Evaluate("Constant:fixed"));
            Assert.Equal("admin@demo.local", values.Evaluate("Security:EMAIL"));
            Assert.IsType<DateTime>(values.Evaluate("BasementCall:Now"));
            // A missing basement call returns null and records exactly one error on the service's
            // Errors list.
            Assert.Null(values.Evaluate("BasementCall:Missing"));
            Assert.Equal("The solution has no basement call BasementCall:Missing.", Assert.Single(values.Errors).Message);
            // Text without a known prefix evaluates to null.
            Assert.Null(values.Evaluate("plain text"));
            // "yes" does not count as true, but the literal "true" does.
            Assert.False(values.EvaluateBoolean("Constant:yes"));
            Assert.True(values.EvaluateBoolean("true"));
        }
    }

    /// <summary>
    /// In the datetime row, the value has no time part, so it is midnight and is earlier than 18:00
    /// on the same day. The guid row shows that comparison ignores case. In the boolean row, "1"
    /// equals "true".
    /// </summary>
    [Theory]
    [InlineData("5", "5", "int", "EQ", true)]
    [InlineData("5", "6", "int", "NE", true)]
    [InlineData("2.5", "2", "float", "GT", true)]
    [InlineData("2026-01-02", "2026-01-02 18:00", "datetime", "GE", false)]
    [InlineData("2026-01-01", "2026-01-02", "date", "LT", true)]
    [InlineData("10:00", "09:30", "time", "LE", false)]
    [InlineData("1", "true", "boolean", "EQ", true)]
    [InlineData("B1000000-0000-0000-0000-000000000001", "b1000000-0000-0000-0000-000000000001", "guid", "EQ", true)]
    [InlineData("Paprika", "pri", "string", "Contains", true)]
    [InlineData("Paprika", "pri", "string", "NotContains", false)]
    [InlineData("Paprika", "P", "string", "StartsWith", true)]
    [InlineData("Paprika", "ka", "string", "EndsWith", true)]
    public async Task ConditionsCompareByDataType(string value, string parameter, string dataType, string op, bool expected)
    {
        (IServiceScope scope, IValueEvaluatorService values, _) = await Values();
        using (scope)
        {
            // This overload takes the edit model's fields in place of separate arguments.
            Assert.Equal(expected, values.EvaluateCondition(new ConstraintEditModel { PropertyValue = value, ParamValue = parameter, DataType = dataType, Operator = op }));
        }
    }

    [Fact]
    public async Task AConditionWithAnUnknownOperatorOrAStringOperatorOnNumbersFails()
    {
        (IServiceScope scope, IValueEvaluatorService values, _) = await Values();
        using (scope)
        {
            // An unknown operator, a string operator on int data, and an int value that does not
            // parse each throw InvalidOperationException.
            Assert.Throws<InvalidOperationException>(() => values.EvaluateCondition("a", "b", "string", "Like"));
            Assert.Throws<InvalidOperationException>(() => values.EvaluateCondition("12", "1", "int", "Contains"));
            Assert.Throws<InvalidOperationException>(() => values.EvaluateCondition("x", "1", "int", "EQ"));
        }
    }
}
