using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Routing;
using Microsoft.Extensions.DependencyInjection;
using Silver.Core;
using Silver.Services;
using Xunit;

namespace Silver.Services.Tests;

[Collection(nameof(GlobalConfiguration))]
public class StartupTests
{
    [Fact]
    public void TheHostResolvesEveryRegisteredService()
    {
        GlobalConfiguration.Instance.PhysicalApplicationPath = Path.Combine(AppContext.BaseDirectory, "Data", "app");
        Environment.SetEnvironmentVariable("SilverPdfUrl", "http://127.0.0.1:9/");
        WebApplicationBuilder builder = WebApplication.CreateBuilder();
        builder.Configuration["SilverJwtSecret"] = "a test secret that is long enough for HS256 signing";
        builder.Services.AddRazorComponents().AddInteractiveServerComponents();
        builder.Services.UseEditorServices();
        builder.Services.UseRuntimeServices();
        ServiceCollection registered = new();
        registered.UseEditorServices();
        registered.UseRuntimeServices();

        using WebApplication host = builder.Build();
        using IServiceScope scope = host.Services.CreateScope();
        // Blazor initializes the circuit's NavigationManager before any component runs.
        ((IHostEnvironmentNavigationManager)scope.ServiceProvider.GetRequiredService<NavigationManager>()).Initialize("http://localhost/", "http://localhost/");

        List<Type> types = registered.Select(descriptor => descriptor.ServiceType).Where(type => !type.IsGenericTypeDefinition).Distinct().ToList();
        // The building menu is built for the signed-in user when it is created, so it is resolved only after a log-in.
        foreach (Type type in types.Where(type => type != typeof(IBuildingMenuService)))
        {
            Assert.All(scope.ServiceProvider.GetServices(type), Assert.NotNull);
        }

        Assert.Contains(typeof(IBuildingMenuService), types);
        Assert.Contains(typeof(IUserService), types);
    }
}
