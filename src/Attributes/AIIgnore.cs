namespace Talrinix.Optimizely.AIAssistant.Attributes;

/// <summary>
/// Marks a content-model property that the assistant may neither read nor update.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class AIIgnore : Attribute
{
}

/// <summary>
/// Gives the assistant extra instructions for a content-model property.
/// </summary>
[AttributeUsage(AttributeTargets.Property)]
public class AIAssistantAttribute : Attribute
{
    public string AssistantInstructions { get; set; } = "";
}
