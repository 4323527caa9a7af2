using System.Runtime.CompilerServices;
using System.Text.Json;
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
    /// A tool result as the MCP server hands it on: serialized to JSON.
    /// </summary>
    public static JsonElement Json(object? result) =>
        JsonSerializer.SerializeToElement(result, new JsonSerializerOptions(JsonSerializerDefaults.Web));
}
