using System.Reflection;
using System.Text.Json;
using Talrinix.Optimizely.AIAssistant.Attributes;

namespace Talrinix.Optimizely.AIAssistant.Services;

/// <summary>
/// Finds the tool packs: the <c>[ToolScope(scope, pack)]</c> tools of the add-on's <c>[McpServerToolType]</c> classes,
/// grouped by pack id (case-insensitive). The user API sees the packs of every scope; any other scope sees its own.
/// </summary>
public static class McpToolScanner
{
    private const BindingFlags ToolMethods = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

    // Each packed tool as the MCP server builds it from its method, so names and parameter schemas match what it serves.
    private static readonly Lazy<List<(ToolScopeAttribute Scope, McpServerTool Tool)>> PackedTools = new(() =>
        typeof(McpToolScanner).Assembly.GetTypes()
            .Where(type => type.IsDefined(typeof(McpServerToolTypeAttribute)))
            .SelectMany(type => type.GetMethods(ToolMethods))
            .Where(method => method.IsDefined(typeof(McpServerToolAttribute)))
            .Select(method => (Scope: method.GetCustomAttribute<ToolScopeAttribute>(), Method: method))
            .Where(tool => !string.IsNullOrEmpty(tool.Scope?.ToolPack))
            .Select(tool => (tool.Scope!, McpServerTool.Create(tool.Method)))
            .ToList());

    private static IEnumerable<(ToolScopeAttribute Scope, McpServerTool Tool)> InScope(ToolScope scope) =>
        PackedTools.Value.Where(tool => scope == ToolScope.UserAPI || tool.Scope.Scope == scope);

    /// <summary>
    /// The packs the scope sees, each with its tools and the scopes they come from.
    /// </summary>
    public static List<ToolPackInfo> ListToolPacks(ToolScope scope) =>
        InScope(scope)
            .GroupBy(tool => tool.Scope.ToolPack!, StringComparer.OrdinalIgnoreCase)
            .Select(pack => new ToolPackInfo
            {
                Id = pack.Key,
                ToolCount = pack.Count(),
                Tools = pack.Select(tool => tool.Tool.ProtocolTool.Name).ToList(),
                Scopes = pack.Select(tool => tool.Scope.Scope.ToString()).Distinct().ToList()
            })
            .ToList();

    /// <summary>
    /// The pack's tools as function definitions a chat UI hands to a model; empty for a pack the scope does not see.
    /// </summary>
    public static List<ToolDefinition> LoadToolPack(string packageId, ToolScope scope, bool requireApproval) =>
        InScope(scope)
            .Where(tool => string.Equals(tool.Scope.ToolPack, packageId, StringComparison.OrdinalIgnoreCase))
            .Select(tool => new ToolDefinition
            {
                Function = new FunctionDefinition
                {
                    Name = tool.Tool.ProtocolTool.Name,
                    Description = tool.Tool.ProtocolTool.Description,
                    Parameters = tool.Tool.ProtocolTool.InputSchema
                },
                RequireApproval = requireApproval
            })
            .ToList();
}

/// <summary>
/// A tool pack: its id, its tools and the scopes they come from.
/// </summary>
public class ToolPackInfo
{
    public string Id { get; set; } = "";
    public int ToolCount { get; set; }
    public List<string> Tools { get; set; } = [];
    public List<string> Scopes { get; set; } = [];
}

/// <summary>
/// A tool offered to a model: <c>{ type: "function", function: { name, description, parameters }, requireApproval }</c>.
/// </summary>
public class ToolDefinition
{
    public string Type { get; set; } = "function";
    public FunctionDefinition? Function { get; set; }
    public bool RequireApproval { get; set; }
}

/// <summary>
/// A function's name, description and the JSON schema of its parameters.
/// </summary>
public class FunctionDefinition
{
    public string Name { get; set; } = "";
    public string? Description { get; set; }
    public JsonElement Parameters { get; set; }
}
