using EPiServer.Core;

namespace Talrinix.Optimizely.AIAssistant.Services;

// SKELETON: replaced by issue 4.
public static class AIHelperService
{
    public static string GetContentFromObject(IContent content) => throw new NotImplementedException();
    public static string GetContentFromObject(IContent content, string propertyName, bool isHtml) => throw new NotImplementedException();
}
