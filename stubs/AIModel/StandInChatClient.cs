// Stand-in for the AI model: no model can run here, so this chat client answers each question of
// the request it gets from what that request holds (the question, the image's media type and size).
using System.Text.Json;
using Microsoft.Extensions.AI;

namespace AIModel;

/// <summary>
/// Reads the questions (a JSON array of id, question and languageCode) and the image from the last
/// user message and replies with a JSON object of answers keyed by question id.
/// </summary>
public sealed class StandInChatClient : IChatClient
{
    public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default)
    {
        var request = messages.Last(m => m.Role == ChatRole.User);
        var image = request.Contents.OfType<DataContent>().First();
        var questions = JsonDocument.Parse(request.Contents.OfType<TextContent>().First().Text).RootElement;
        var answers = questions.EnumerateArray().ToDictionary(
            q => q.GetProperty("id").GetInt32().ToString(),
            q => $"[{q.GetProperty("languageCode").GetString() ?? "en"}] {q.GetProperty("question").GetString()} - " +
                 $"the image is {image.MediaType}, {image.Data.Length} bytes.");
        return Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, JsonSerializer.Serialize(answers))));
    }

    public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default) =>
        throw new NotSupportedException("The stand-in gives whole replies only.");

    public object? GetService(Type serviceType, object? serviceKey = null) =>
        serviceKey == null && serviceType.IsInstanceOfType(this) ? this : null;

    public void Dispose()
    {
    }
}
