/*
 * Chat tools for a stored image. One tool loads the image by content id, numbers the caller's
 * questions and hands them to the image analyzer, then returns its answers. The other returns the
 * image's properties through the shared content-property reader. Content services and the analyzer
 * are resolved from the service locator on first use and kept in static fields.
 */
using System.ComponentModel;
using Talrinix.Optimizely.AIAssistant.Attributes;
using Talrinix.Optimizely.AIAssistant.Image;
using Talrinix.Optimizely.AIAssistant.Models;
using Talrinix.Optimizely.AIAssistant.Services;
using EPiServer;
using EPiServer.Core;
using EPiServer.ServiceLocation;

namespace Talrinix.Optimizely.AIAssistant.Tools;

[McpServerToolType]
public static class BuiltinChatImageTools
{
    #region Lazy service-locator instances

    private static readonly Lazy<IContentLoader> ContentLoader =
        new(() => ServiceLocator.Current.GetInstance<IContentLoader>());

    private static readonly Lazy<IContentRepository> ContentRepository =
        new(() => ServiceLocator.Current.GetInstance<IContentRepository>());

    private static readonly Lazy<ImageAnalyzerService> ImageAnalyzerService =
        new(() => ServiceLocator.Current.GetInstance<ImageAnalyzerService>());

    #endregion

    [ToolScope(ToolScope.Page, "Image")]
    [McpServerTool(Name = "AskImageQuestions")]
    [Description(
        "Analyze an image and ask one or more questions about it. Returns structured answers to the provided questions. Do not run this tool when a image is attached, check if properties and alttext exists if it has that property, else it is save other way. Only use this tool when asked to analyze the image. ")]
    public static async Task<IList<RequestImageAttributeModel>> AskImageQuestions(
        [Description("The Content ID of the image (integer)")]
        string? contentid,
        [Description(
            "Array of questions to ask about the image. Each question should include: id (integer), question (string), and optional languageCode (string, e.g., 'en', 'sv')")]
        IList<RequestImageAttributeModel> questions,
        RequestModel? context = null)
    {
        // Get the media/image data
        if (!ContentLoader.Value.TryGet<ImageData>(new ContentReference(contentid), out ImageData? imageData))
        {
            // Thrown when the id does not resolve to ImageData, which includes content that exists
            // but is not an image; this check runs before the questions are validated.
            throw new Exception("Could not find image with content id '" + contentid + "'");
        }

        if (questions == null || !questions.Any())
        {
            throw new ArgumentException("At least one question must be provided", nameof(questions));
        }

        for (int i = 0; i < questions.Count; i++)
        {
            // Caller-supplied ids are overwritten in place with the list position, so questions
            // sent with ids 5, 7 and 9 are numbered 0, 1 and 2 before analysis.
            questions[i].id = i;
        }

        IList<RequestImageAttributeModel>? results = await ImageAnalyzerService.Value.GetImageAnalysisResult(imageData,
            questions);

        // A null result from the analyzer becomes an exception here, never an empty list.
        if (results == null)
        {
            throw new Exception("Failed to analyze image with content id '" + contentid + "'");
        }

        return results;
    }

    [ToolScope(ToolScope.Page, "Image")]
    [McpServerTool(Name = "GetImageProperties")]
    [Description(
        "Get detailed properties of an image including Name (title), Description, AltText, and other metadata. Use this to read current image information before updating. Update by useing UpdateMultiplePropertiesOnPageOrBlock tool in toolpack Update")]
    public static object? GetImageProperties(
        [Description("The Content ID of the image (integer)")]
        string? contentid,
        RequestModel? context = null)
    {
        // Delegates entirely to the shared content-property reader with the same id and context,
        // so the returned shape is whatever that reader builds.
        return BuiltinChatTools.GetContentProperties(contentid, true, null, context);
    }
}
