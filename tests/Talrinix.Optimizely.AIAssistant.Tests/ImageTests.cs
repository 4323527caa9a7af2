/*
 * Tests questions about an image: the AskImageQuestions tool on the test site's image 12, and
 * ImageAnalyzerService fed by a fake model with one fixed reply. They check that answers come back
 * in question order with new ids and that non-images and empty question lists are refused. They
 * also check how the analyzer matches a reply to its questions.
 */
using EPiServer.Core;
using Microsoft.Extensions.AI;
using Talrinix.Optimizely.AIAssistant.Image;
using Talrinix.Optimizely.AIAssistant.Models;
using Talrinix.Optimizely.AIAssistant.Tools;

namespace Talrinix.Optimizely.AIAssistant.Tests;

public class ImageTests
{
    /// <summary>
    /// Builds questions with ids 5, 7, 9 and so on, the first in English and the rest in Swedish;
    /// Questions("a", "b") gives ids 5 (en) and 7 (sv).
    /// </summary>
    private static List<RequestImageAttributeModel> Questions(params string[] texts) =>
        texts.Select((text, i) => new RequestImageAttributeModel { id = 5 + 2 * i, question = text, languageCode = i == 0 ? "en" : "sv" }).ToList();

    [Fact]
    public async Task AskImageQuestionsAnswersEachQuestionInOrderWithRenumberedIds()
    {
        // Each answer starts with its question's language and text and names the image's type and
        // size, which ties every answer to its question.
        var json = TestSite.Json(await BuiltinChatImageTools.AskImageQuestions("12", Questions("What colour is it?", "Vad föreställer bilden?")));

        Assert.Equal(2, json.GetArrayLength());
        // Ids in the result are renumbered from 0 in question order, not the 5 and 7 that were
        // sent.
        Assert.Equal(0, json[0].GetProperty("id").GetInt32());
        Assert.Equal(1, json[1].GetProperty("id").GetInt32());
        Assert.Matches(@"^\[en\] What colour is it\?.*image/png, 73 bytes", json[0].GetProperty("answer").GetString());
        Assert.Matches(@"^\[sv\] Vad föreställer bilden\?.*image/png, 73 bytes", json[1].GetProperty("answer").GetString());
    }

    [Fact]
    public async Task AskImageQuestionsRefusesNonImagesAndEmptyQuestionLists()
    {
        // Content 5 is not an image, so the call throws, and an empty question list throws
        // ArgumentException.
        var notImage = await Assert.ThrowsAsync<Exception>(() => BuiltinChatImageTools.AskImageQuestions("5", Questions("What is it?")));
        Assert.Equal("Could not find image with content id '5'", notImage.Message);

        await Assert.ThrowsAsync<ArgumentException>(() => BuiltinChatImageTools.AskImageQuestions("12", []));
    }

    [Fact]
    public async Task AnalyzerMatchesAnswersByIdAndGivesNullForAnUnreadableReply()
    {
        var image = new ImageData { BinaryData = new Blob([1, 2, 3]), MimeType = "image/png" };
        var questions = Questions("first", "second");

        // The reply is a JSON object keyed by question id, in any order. "5" maps to the first
        // question and "7" to the second, so the answers come back as a then b.
        var answered = await new ImageAnalyzerService(new ReplyClient("{\"7\": \"b\", \"5\": \"a\"}")).GetImageAnalysisResult(image, questions);
        Assert.Equal(["a", "b"], answered!.Select(q => q.answer));

        // A reply that is not such JSON gives null rather than throwing.
        Assert.Null(await new ImageAnalyzerService(new ReplyClient("I see a red square.")).GetImageAnalysisResult(image, questions));
    }

    /// <summary>
    /// A model that gives the same reply to every request.
    /// </summary>
    private sealed class ReplyClient(string reply) : IChatClient
    {
        /// <summary>
        /// Ignores the messages and options and wraps the fixed reply as an assistant message; only
        /// this non-streaming path is supported.
        /// </summary>
        public Task<ChatResponse> GetResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default) =>
            Task.FromResult(new ChatResponse(new ChatMessage(ChatRole.Assistant, reply)));

        public IAsyncEnumerable<ChatResponseUpdate> GetStreamingResponseAsync(IEnumerable<ChatMessage> messages, ChatOptions? options = null, CancellationToken cancellationToken = default) =>
            throw new NotSupportedException();

        public object? GetService(Type serviceType, object? serviceKey = null) => null;

        public void Dispose()
        {
        }
    }
}
