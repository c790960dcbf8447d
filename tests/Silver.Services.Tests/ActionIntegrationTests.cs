using System.Text;
using Microsoft.Extensions.DependencyInjection;
using Silver.Application;
using Silver.BusinessEntities;
using Silver.Core;
using Silver.Models;
using Silver.Models.Actions;
using Silver.Services.ActionFlow;
using Xunit;

namespace Silver.Services.Tests;

// Jobs D: flows that reach outside (mail, web services), call methods and return values, run through the registered
// services on the sample application.
[Collection(nameof(GlobalConfiguration))]
public class ActionIntegrationTests
{
    private static T Get<T>(IServiceScope scope) => scope.ServiceProvider.GetRequiredService<T>();

    // Compiles Data/flows/<flow> and saves it into the solution's actions; returns its id.
    private static string SaveFlow(IServiceScope scope, string flow)
    {
        IAction action = Get<IActionFlowCompiler>(scope).Compile(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", "flows", flow))).Action;
        ISolutionService solutions = Get<ISolutionService>(scope);
        SolutionConfigurations configurations = solutions.GetSolutionConfigurations(solutions.GetCurrentSolution());
        configurations.Actions.Add(action);
        solutions.SaveSolutionConfigurations(solutions.GetCurrentSolution(), configurations);
        return action.ActionId;
    }

    private static async Task<Dictionary<string, object>> RunMethod(IServiceScope scope, string methodId, params (string Name, object Value, ActionVariableTypes Type)[] inputs)
    {
        ReturnAction result = await Get<IActionService>(scope).RunMethodAction(Get<ISolutionService>(scope).GetCurrentSolution(), methodId,
            inputs.Select(i => new ActionVariable(null, i.Name, i.Value, i.Type)).ToList());
        return result?.ReturnResults.ToDictionary(r => r.Name, r => r.Variable);
    }

    [Fact]
    public async Task AMethodMailsAFileItLoadedComputesWaitsAndReturnsEachKindOfValue()
    {
        using IServiceScope scope = await UserServiceTests.LogIn("admin", "admin");
        string report = Path.Combine(SampleApplication.Path, "report.txt");
        File.WriteAllText(report, "Revenue: 42");
        SilverBusinessEntity acme = await Get<IControllerService>(scope).GetSbeAsync("Customer", "1");
        string methodId = SaveFlow(scope, "integr-mail.yaml");
        int before = SampleApplication.Mail.Messages.Count;

        DateTime start = DateTime.UtcNow;
        Dictionary<string, object> results = await RunMethod(scope, methodId,
            ("path", report, ActionVariableTypes.String), ("to", "boss@demo.local", ActionVariableTypes.String),
            ("customer", acme.Data, ActionVariableTypes.BusinessEntity));
        Assert.True(DateTime.UtcNow - start >= TimeSpan.FromSeconds(1));

        SmtpSink.ReceivedMail mail = SampleApplication.Mail.Messages.Skip(before).Single(m => m.To.Contains("boss@demo.local"));
        Assert.Equal("reports@demo.local", mail.From);
        Assert.Contains("Subject: Monthly report", mail.Data);
        Assert.Contains("report.txt", mail.Data);
        Assert.Contains(Convert.ToBase64String(Encoding.UTF8.GetBytes("Revenue: 42")), mail.Data);

        Assert.Equal(true, results["sent"]);
        Assert.Equal(Math.Round(8 * Math.PI, 2) + 100, Convert.ToDouble(results["area"]), 6);
        Assert.Equal("REPORT for Acme", results["label"]);
        Assert.Same(acme.Data, results["customer"]);
    }
}
