/*
 * Answers an editor's request to create an image with text only. It returns either step-by-step
 * directions to the AI Image Editor that name the configured model, or a message that the feature
 * is not set up. The options are resolved once through the service locator and reused for every
 * later call.
 */
using System.ComponentModel;
using Talrinix.Optimizely.AIAssistant.Attributes;
using EPiServer.ServiceLocation;
using Microsoft.Extensions.Options;

namespace Talrinix.Optimizely.AIAssistant.Tools;

[McpServerToolType]
public static class BuiltinChatCreateImageTools
{
    #region Lazy service locator

    /// <summary>
    /// Resolved lazily, so the service locator is only queried when the tool first runs; the result
    /// is then kept in this static field for all later calls.
    /// </summary>
    private static readonly Lazy<IOptions<AIAssistantOptions>> Options =
        new(() => ServiceLocator.Current.GetInstance<IOptions<AIAssistantOptions>>());

    #endregion

    [ToolScope(ToolScope.Page, "Image")]
    [McpServerTool(Name = "ImageCreationInstructions")]
    [Description(
        "The chat can not create images directly, this tool explains to the user how to create images in Optimizely and if the function is activated. Use this when the user asks to create, generate, or make an image.")]
    public static async Task<string> ImageCreationInstructions()
    {
        AIAssistantOptions? options = Options.Value.Value;
        // The null-conditional comparison is true when options is null and when
        // DisableImageAssetPane is true, so missing options count as disabled; an empty ImageModel
        // also blocks the instructions.
        if (options?.DisableImageAssetPane != false ||
            string.IsNullOrEmpty(options.ImageModel))
        {
            return
                "I'm sorry, but image generation is not currently configured in this AI Assistant. Please contact your administrator to enable the AI Image Editor feature";
        }
        
        // Reached only with the pane enabled and a model name set, and that model name is
        // interpolated into the text.
        return
            $"I cannot create images directly in this chat window, but you can create images using the AI Image Editor in Optimizely!\n\n" +
            $"**Here's how to create an image with your prompt:**\n" +
            $"1. Navigate to the **Media** tab in the left sidebar\n" +
            $"2. Select the folder where you want to save the image\n" +
            $"3. Click the **three dots (...)** menu button\n" +
            $"4. Select **AI Image Editor** from the menu\n" +
            $"5. Enter your image description\n" +
            $"6. Click **Generate** to create your image\n\n" +
            $"The AI Image Editor uses the **{options.ImageModel}** model and will generate high-quality images based on your description. " +
            $"You can then save the generated image directly to your media library.\n\n" +
            $"You can also open an image in the media library and create a variation, remove backgrounds or change image details.";
    }
}
