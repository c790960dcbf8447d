/*
 * Registers outgoing authorization with dependency injection. It adds a token store rooted at the
 * content root's App_Data/Authorizations folder, a singleton service that owns a dedicated
 * HttpClient, and the OData authorizer as a hosted service.
 */
using Silver.Security;

using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using System.Net.Http;
using System.IO;

namespace Silver.Services.Authorizations;

/// <summary>Registers the concrete core-owned outgoing authorization services.</summary>
public static class OutgoingAuthorizationRegistration
{
    public static IServiceCollection AddOutgoingAuthorizations(this IServiceCollection services)
    {
        // TryAdd keeps any earlier registration of the store or service, so callers can substitute
        // their own.
        services.TryAddSingleton<IAuthorizationTokenStore>(provider =>
            new AuthorizationTokenStore(Path.Combine(provider.GetRequiredService<IHostEnvironment>().ContentRootPath,
                "App_Data", "Authorizations")));
        services.TryAddSingleton(provider =>
        {
            // Redirects and cookies are turned off, the timeout is 30 seconds, and at most 1 MiB
            // (1024 * 1024 bytes) of response content is buffered.
            var handler = new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false };
            var client = new HttpClient(handler)
            {
                Timeout = TimeSpan.FromSeconds(30),
                MaxResponseContentBufferSize = 1024 * 1024
            };
            return new OutgoingAuthorizationService(client, provider.GetRequiredService<IAuthorizationTokenStore>());
        });
        services.AddHostedService<ODataProfileAuthorizer>();
        return services;
    }
}
