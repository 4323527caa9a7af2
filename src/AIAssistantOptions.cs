namespace Talrinix.Optimizely.AIAssistant;

/// <summary>
/// The add-on's settings, bound from the configuration section "AIAssistant".
/// </summary>
public class AIAssistantOptions
{
    public const string SectionName = "AIAssistant";

    public bool DisableImageAssetPane { get; set; }

    public string? ImageModel { get; set; }
}
