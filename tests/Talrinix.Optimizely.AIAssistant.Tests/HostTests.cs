/*
 * Starts the MCP server in-process and calls it through a real MCP client, checks the format of
 * the date tool, and checks how the image creation instructions depend on the assistant options.
 * Server and client talk over two pipes, one per direction. The last test changes the shared
 * AIAssistantOptions and sets them back in finally, so that other tests still see the configured
 * image model.
 */
using System.IO.Pipelines;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using ModelContextProtocol.Client;
using ModelContextProtocol.Protocol;
using Talrinix.Optimizely.AIAssistant.Host;
using Talrinix.Optimizely.AIAssistant.Tools;

namespace Talrinix.Optimizely.AIAssistant.Tests;

public class HostTests
{
    [Fact]
    public async Task ServerListsEveryToolAndHandsBackToolErrors()
    {
        // toServer carries client requests to the server and toClient carries the replies; each
        // side reads one pipe and writes to the other.
        var toServer = new Pipe();
        var toClient = new Pipe();
        var builder = Microsoft.Extensions.Hosting.Host.CreateApplicationBuilder();
        builder.Services.AddMcpServer()
            .WithStreamServerTransport(toServer.Reader.AsStream(), toClient.Writer.AsStream())
            .AddAssistantTools();
        using var host = builder.Build();
        await host.StartAsync();

        await using var client = await McpClient.CreateAsync(new StreamClientTransport(toServer.Writer.AsStream(), toClient.Reader.AsStream()));
        var tools = await client.ListToolsAsync();
        // All 49 tools are listed, and the names keep each tool's own style, such as
        // get_current_date_time beside GetContentById.
        Assert.Equal(49, tools.Count);
        Assert.Contains(tools, t => t.Name == "get_current_date_time");

        // A tool that fails comes back as an error result carrying its message, not as an
        // exception in the client.
        var failed = await client.CallToolAsync("GetContentById", new Dictionary<string, object?> { ["contentid"] = "999" });
        Assert.True(failed.IsError);
        Assert.Equal("Could not find 999", ((TextContentBlock)failed.Content[0]).Text);
        await host.StopAsync();
    }

    [Fact]
    public void GetCurrentDateTimeGivesUtcTime()
    {
        var text = BuiltinChatTools.GetCurrentDateTime();
        // The text must match this exact format and lie within one minute before the current UTC
        // time.
        var time = DateTime.ParseExact(text, "yyyy-MM-dd HH:mm:ss 'UTC'", null);
        Assert.InRange(DateTime.UtcNow - time, TimeSpan.Zero, TimeSpan.FromMinutes(1));
    }

    [Fact]
    public async Task ImageCreationInstructionsNameTheModelOnlyWhenConfigured()
    {
        var options = TestSite.Services.GetRequiredService<IOptions<AIAssistantOptions>>().Value;
        Assert.Contains("**test-image-model**", await BuiltinChatCreateImageTools.ImageCreationInstructions());
        try
        {
            // Disabling the image asset pane and clearing the image model each give the apology
            // instead of instructions.
            options.DisableImageAssetPane = true;
            Assert.StartsWith("I'm sorry, but image generation is not currently configured", await BuiltinChatCreateImageTools.ImageCreationInstructions());
            options.DisableImageAssetPane = false;
            options.ImageModel = "";
            Assert.StartsWith("I'm sorry", await BuiltinChatCreateImageTools.ImageCreationInstructions());
        }
        finally
        {
            options.DisableImageAssetPane = false;
            options.ImageModel = "test-image-model";
        }
    }
}
