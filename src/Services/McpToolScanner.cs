using Talrinix.Optimizely.AIAssistant.Attributes;

namespace Talrinix.Optimizely.AIAssistant.Services;

// SKELETON: replaced by issue 6.
public static class McpToolScanner
{
    public static List<object> ListToolPacks(ToolScope scope) => throw new NotImplementedException();
    public static List<ToolDefinition> LoadToolPack(string packageId, ToolScope scope, bool requireApproval) => throw new NotImplementedException();
}

public class ToolDefinition
{
    public FunctionDefinition? Function { get; set; }
}

public class FunctionDefinition
{
    public string Name { get; set; } = "";
}
