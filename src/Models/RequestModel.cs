namespace Talrinix.Optimizely.AIAssistant.Models;

/// <summary>
/// The editor's context handed to a tool: the content being edited and its language.
/// </summary>
public class RequestModel
{
    public string? ContentId { get; set; }

    public string? Lang { get; set; }

    public bool? IsHtml { get; set; }
}
