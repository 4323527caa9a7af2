namespace Talrinix.Optimizely.AIAssistant;

/// <summary>
/// The add-on's settings, bound from the configuration section "AIAssistant".
/// </summary>
public class AIAssistantOptions
{
    public const string SectionName = "AIAssistant";

    public bool DisableImageAssetPane { get; set; }

    public string? ImageModel { get; set; }

    /// <summary>
    /// The folder of the site's AI instruction files (Category/Name[.language].md), relative to the
    /// app's base directory unless rooted; they override the add-on's embedded ones with the same key.
    /// </summary>
    public string? InstructionsFolder { get; set; }
}
