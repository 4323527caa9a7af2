/*
 * Checks how tools are grouped into packs and served: the pack listing, loading a pack as function
 * definitions with JSON parameter schemas, and the errors for bad pack ids.
 * BuiltinChatTools.ListAvailableToolPacks and LoadToolPack are read through their JSON form.
 * McpToolScanner is called directly to show that a ToolScope limits which tools of a pack are
 * visible.
 */
using System.Text.Json;
using Talrinix.Optimizely.AIAssistant.Attributes;
using Talrinix.Optimizely.AIAssistant.Services;
using Talrinix.Optimizely.AIAssistant.Tools;

namespace Talrinix.Optimizely.AIAssistant.Tests;

public class ToolPackTests
{
    /// <summary>
    /// The Create pack's tools. They come from more than one tool class, because
    /// CreateLanguageVersion comes from BuiltinPublishChatTools. They are compared after sorting,
    /// since their order is not asserted.
    /// </summary>
    private static readonly string[] CreateTools =
        ["GetAvailablePageTypes", "GetAvailableBlockTypes", "GetAssetFolderInfo", "GetContentTypeSchema", "CreatePage", "CreateBlock", "CreateLanguageVersion"];

    /// <summary>
    /// With no property given, the array holds plain strings, as tool names and scopes do.
    /// Otherwise each element is a tool definition, and the named field under function is read.
    /// </summary>
    private static string[] Names(JsonElement array, string property = "") =>
        array.EnumerateArray().Select(e => (property == "" ? e : e.GetProperty("function").GetProperty(property)).GetString()!).ToArray();

    [Fact]
    public void ListAvailableToolPacksListsEveryPackWithItsTools()
    {
        var json = TestSite.Json(BuiltinChatTools.ListAvailableToolPacks());
        var packs = json.GetProperty("toolPacks").EnumerateArray().ToDictionary(p => p.GetProperty("id").GetString()!);

        // Thirteen packs, keyed by id; the keys are sorted before they are compared.
        Assert.Equal(13, json.GetProperty("totalPacks").GetInt32());
        Assert.Equal(
            ["AssistantInstructions", "AssistantManagement", "Categories", "ContentDetails", "ContentLookup", "Create", "Image",
             "Publish", "SiteInfo", "UITools", "Update", "UserAPIInstructionsToolPack", "VisitorGroups"],
            packs.Keys.Order());
        Assert.Equal(CreateTools.Order(), Names(packs["Create"].GetProperty("tools")).Order());
        Assert.Equal(7, packs["Create"].GetProperty("toolCount").GetInt32());
        // The Create pack carries the AIChat and Write scopes.
        Assert.Equal(["AIChat", "Write"], Names(packs["Create"].GetProperty("scopes")).Order());
        Assert.Equal(["GetAvailableDisplayOptions", "OpenContentVersion"], Names(packs["UITools"].GetProperty("tools")).Order());
        // Tools with no pack belong to none.
        var packed = packs.Values.SelectMany(p => Names(p.GetProperty("tools"))).ToList();
        Assert.Equal(44, packed.Count); // 49 served tools less the 5 with no pack
        // GetContentById and LoadToolPack itself are among the tools that belong to no pack.
        Assert.DoesNotContain("GetContentById", packed);
        Assert.DoesNotContain("LoadToolPack", packed);
    }

    [Fact]
    public void LoadToolPackGivesTheImageToolsWithTheirParameterSchemas()
    {
        // The pack id matches regardless of letter case: image loads the Image pack.
        var json = TestSite.Json(BuiltinChatTools.LoadToolPack("image"));
        Assert.Equal(3, json.GetProperty("toolsLoaded").GetInt32());
        // The tool definitions travel in the payload of the first client command.
        var tools = json.GetProperty("commands")[0].GetProperty("payload").GetProperty("tools");
        Assert.Equal(["AskImageQuestions", "GetImageProperties", "ImageCreationInstructions"], Names(tools, "name").Order());

        var ask = tools.EnumerateArray().Single(t => t.GetProperty("function").GetProperty("name").GetString() == "AskImageQuestions");
        Assert.Equal("function", ask.GetProperty("type").GetString());
        // AskImageQuestions is loaded with the requireApproval flag set.
        Assert.True(ask.GetProperty("requireApproval").GetBoolean());
        Assert.StartsWith("Analyze an image", ask.GetProperty("function").GetProperty("description").GetString());
        var schema = ask.GetProperty("function").GetProperty("parameters");
        // Both parameters are required, and the parameter descriptions appear under properties.
        Assert.Equal(["contentid", "questions"], Names(schema.GetProperty("required")));
        var properties = schema.GetProperty("properties");
        Assert.Equal("The Content ID of the image (integer)", properties.GetProperty("contentid").GetProperty("description").GetString());
        Assert.Equal("array", properties.GetProperty("questions").GetProperty("type").GetString());
        // Nested parameters are described in full: questions is an array whose items are objects
        // with an integer id.
        Assert.Equal("integer", properties.GetProperty("questions").GetProperty("items").GetProperty("properties").GetProperty("id").GetProperty("type").GetString());
        // The editor context is a parameter, as the MCP server serves it.
        Assert.True(properties.GetProperty("context").GetProperty("properties").TryGetProperty("contentId", out _));

        var instructions = tools.EnumerateArray().Single(t => t.GetProperty("function").GetProperty("name").GetString() == "ImageCreationInstructions");
        // A tool that takes no arguments still gets a schema, with an empty properties object.
        Assert.Empty(instructions.GetProperty("function").GetProperty("parameters").GetProperty("properties").EnumerateObject());
    }

    [Fact]
    public void LoadToolPackCreateGivesTheCreateToolsOfBothFiles()
    {
        var json = TestSite.Json(BuiltinChatTools.LoadToolPack("Create"));
        // The Create pack gathers its tools from both tool classes, and toolNames lists all of
        // them.
        Assert.Equal(CreateTools.Order(), Names(json.GetProperty("toolNames")).Order());
    }

    [Fact]
    public void LoadToolPackRejectsAnUnknownPackAndAnEmptyId()
    {
        var unknown = TestSite.Json(BuiltinChatTools.LoadToolPack("nope"));
        Assert.True(unknown.GetProperty("error").GetBoolean());
        // An unknown id is reported with error true, a text message and zero tools loaded, rather
        // than by an exception.
        Assert.Equal("Tool pack 'nope' not found or contains no tools. Use ListAvailableToolPacks to see available packs.", unknown.GetProperty("text").GetString());
        Assert.Equal(0, unknown.GetProperty("toolsLoaded").GetInt32());

        // A whitespace-only id gets its own message.
        var empty = TestSite.Json(BuiltinChatTools.LoadToolPack(" "));
        Assert.Equal("Package ID is required. Use ListAvailableToolPacks to see available packs.", empty.GetProperty("text").GetString());
    }

    [Fact]
    public void ScopesOtherThanTheUserApiSeeOnlyTheirOwnTools()
    {
        // In the Backoffice scope, only two packs have any tools.
        Assert.Equal(["Categories", "Update"], McpToolScanner.ListToolPacks(ToolScope.Backoffice).Select(p => p.Id).Order());
        // Under Write, only CreateLanguageVersion of the Create pack is visible, and the
        // requireApproval argument is copied onto its definition.
        var create = McpToolScanner.LoadToolPack("Create", ToolScope.Write, requireApproval: false);
        Assert.Equal("CreateLanguageVersion", Assert.Single(create).Function!.Name);
        Assert.False(create[0].RequireApproval);
        // No Image tool is served under AIChat, so the pack loads empty.
        Assert.Empty(McpToolScanner.LoadToolPack("Image", ToolScope.AIChat, requireApproval: true));
    }
}
