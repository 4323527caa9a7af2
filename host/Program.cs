using EPiServer.ServiceLocation;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Talrinix.Optimizely.AIAssistant.Host;

// Serves the add-on's tools over MCP on stdio, for the site in the JSON file named by the first argument.
if (args.Length != 1)
{
    Console.Error.WriteLine("usage: dotnet run --project host -- <site.json>");
    return 2;
}

var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder(new HostApplicationBuilderSettings { ContentRootPath = AppContext.BaseDirectory });
builder.Logging.AddConsole(options => options.LogToStandardErrorThreshold = LogLevel.Trace);
builder.Services.AddSite(builder.Configuration, args[0]);
builder.Services.AddMcpServer().WithStdioServerTransport().AddAssistantTools();

var app = builder.Build();
ServiceLocator.SetServiceProvider(app.Services);
await app.RunAsync();
return 0;
