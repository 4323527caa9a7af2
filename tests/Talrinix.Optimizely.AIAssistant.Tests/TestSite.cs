using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text.Json;
using EPiServer.Security;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Talrinix.Optimizely.AIAssistant.Host;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Talrinix.Optimizely.AIAssistant.Tests;

/// <summary>
/// The test site's services, built once for the test process as the host builds them: the tool
/// classes keep the services they resolve in static fields.
/// </summary>
public static class TestSite
{
    private static readonly Lazy<IServiceProvider> Provider = new(() =>
    {
        var configuration = new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?>
        {
            ["AIAssistant:ImageModel"] = "test-image-model"
        }).Build();
        var services = new ServiceCollection().AddSite(configuration, Path.Combine(AppContext.BaseDirectory, "site.json")).BuildServiceProvider();
        ServiceLocator.SetServiceProvider(services);
        return services;
    });

    public static IServiceProvider Services => Provider.Value;

    /// <summary>
    /// Starts the site before any test calls a tool.
    /// </summary>
    [ModuleInitializer]
    internal static void Start() => _ = Provider.Value;

    /// <summary>
    /// Makes one call as the signed-in user with the WebAdmins role as well.
    /// </summary>
    public static T AsAdmin<T>(Func<T> call)
    {
        var user = PrincipalInfo.CurrentPrincipal;
        PrincipalInfo.CurrentPrincipal = new GenericPrincipal(new GenericIdentity(user.Identity!.Name!), ["WebEditors", "WebAdmins"]);
        try
        {
            return call();
        }
        finally
        {
            PrincipalInfo.CurrentPrincipal = user;
        }
    }

    /// <summary>
    /// A tool result as the MCP server hands it on: serialized to JSON.
    /// </summary>
    public static JsonElement Json(object? result) =>
        JsonSerializer.SerializeToElement(result, new JsonSerializerOptions(JsonSerializerDefaults.Web));
}
