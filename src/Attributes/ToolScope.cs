namespace Talrinix.Optimizely.AIAssistant.Attributes;

/// <summary>
/// Where a tool may be offered: the page editor, a toolset, write actions, the back office, the
/// user API or the AI chat.
/// </summary>
public enum ToolScope
{
    Page,
    Toolset,
    Write,
    Backoffice,
    UserAPI,
    AIChat
}

/// <summary>
/// Names for the scopes of the content reading tools.
/// </summary>
public static class ToolScopes
{
    public const ToolScope Content = ToolScope.UserAPI;
    public const ToolScope ContentLookup = ToolScope.UserAPI;
}

/// <summary>
/// Places a tool in a scope and, optionally, in a tool pack.
/// </summary>
[AttributeUsage(AttributeTargets.Method)]
public class ToolScopeAttribute : Attribute
{
    public ToolScopeAttribute(ToolScope scope, string? toolPack = null)
    {
        Scope = scope;
        ToolPack = toolPack;
    }

    public ToolScope Scope { get; }

    public string? ToolPack { get; }
}
