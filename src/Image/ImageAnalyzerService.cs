/*
 * Sends an image's bytes and a JSON list of questions to the chat client in one request that asks
 * for a JSON reply. It then copies each answer onto the question with the matching id. The same
 * question objects are changed and returned. A reply that is not a JSON object of strings gives
 * null.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Unicode;
using EPiServer.Core;
using Microsoft.Extensions.AI;
using Talrinix.Optimizely.AIAssistant.Models;

namespace Talrinix.Optimizely.AIAssistant.Image;

/// <summary>
/// Answers questions about an image with the site's AI model (the IChatClient in the container).
/// </summary>
public class ImageAnalyzerService
{
    private const string Instructions =
        "Answer each of the user's questions about the attached image, in the language of the question's " +
        "languageCode (English when it has none). Reply with only a JSON object whose keys are the question " +
        "ids and whose values are the answers as strings, for example {\"0\": \"...\", \"1\": \"...\"}.";

    private static readonly JsonSerializerOptions QuestionJson = new() { Encoder = JavaScriptEncoder.Create(UnicodeRanges.All) };

    private readonly IChatClient _chatClient;

    public ImageAnalyzerService(IChatClient chatClient) => _chatClient = chatClient;

    /// <summary>
    /// Sends the image and the numbered questions to the model and fills in each question's answer
    /// from the reply; null when the reply cannot be read.
    /// </summary>
    public async Task<IList<RequestImageAttributeModel>?> GetImageAnalysisResult(ImageData image, IList<RequestImageAttributeModel> questions)
    {
        // The whole image is copied into memory, since DataContent takes its bytes as an array.
        using var stream = image.BinaryData!.OpenRead();
        using var bytes = new MemoryStream();
        await stream.CopyToAsync(bytes);

        // Only id, question and languageCode are sent. An answer already on a question is not.
        var questionList = JsonSerializer.Serialize(questions.Select(q => new { q.id, q.question, q.languageCode }), QuestionJson);
        ChatMessage[] messages =
        [
            new(ChatRole.System, Instructions),
            new(ChatRole.User, [new TextContent(questionList), new DataContent(bytes.ToArray(), image.MimeType)])
        ];
        var response = await _chatClient.GetResponseAsync(messages, new ChatOptions { ResponseFormat = ChatResponseFormat.Json });

        Dictionary<string, string>? answers;
        try
        {
            // A reply such as {"0":"A red car"} parses. A non-string value throws JsonException,
            // and a literal null reply is caught below.
            answers = JsonSerializer.Deserialize<Dictionary<string, string>>(response.Text);
        }
        catch (JsonException)
        {
            return null;
        }

        if (answers == null)
        {
            return null;
        }

        foreach (var question in questions)
        {
            // Ids are matched as text, so id 0 reads key "0". A missing key sets the answer to
            // null, replacing any earlier answer.
            question.answer = answers.GetValueOrDefault(question.id.ToString());
        }

        return questions;
    }
}
