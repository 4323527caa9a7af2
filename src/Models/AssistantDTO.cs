namespace Talrinix.Optimizely.AIAssistant.Models;

/// <summary>
/// An AI assistant: a named system prompt, shared by the organization or personal to one user.
/// </summary>
public class AssistantDTO
{
    /// <summary>
    /// The record's identity in the Dynamic Data Store; empty until it is first saved.
    /// </summary>
    public Guid Id { get; set; }

    public string Name { get; set; } = "";

    public string ShortDescription { get; set; } = "";

    public string Instructions { get; set; } = "";

    public string Type { get; set; } = "Organization";

    public int SortOrder { get; set; }

    public string Username { get; set; } = "";
}
