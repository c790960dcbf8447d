/*
 * Builds the host once with a collection that captures the application's registrations, then
 * resolves each registered service type to show the whole graph can be built.
 */
using Microsoft.Extensions.DependencyInjection;
using Silver.Core;
using Silver.Models.ViewModels;
using Silver.Services;
using Xunit;

namespace Silver.Services.Tests;

[Collection(nameof(GlobalConfiguration))]
public class StartupTests
{
    [Fact]
    public void TheHostResolvesEveryRegisteredService()
    {
        Environment.SetEnvironmentVariable("SilverPdfUrl", "http://127.0.0.1:9/");
        ServiceCollection registered = new();
        using IServiceScope scope = SampleApplication.CreateScope(registered);

        // Open generic types are skipped, as they cannot be resolved without type arguments;
        // Distinct keeps each type once.
        List<Type> types = registered.Select(descriptor => descriptor.ServiceType).Where(type => !type.IsGenericTypeDefinition).Distinct().ToList();
        // The building menu is built for the signed-in user when it is created, so it is resolved after a log-in.
        foreach (Type type in types.Where(type => type != typeof(IBuildingMenuService)))
        {
            Assert.All(scope.ServiceProvider.GetServices(type), Assert.NotNull);
        }

        // Wait blocks until the log-in completes, as the test method is synchronous.
        scope.ServiceProvider.GetRequiredService<IUserService>().Login(new LoginViewModel { UserName = "admin", Password = "admin" }, "http", "127.0.0.1").Wait();
        Assert.NotNull(scope.ServiceProvider.GetRequiredService<IBuildingMenuService>());
    }
}
