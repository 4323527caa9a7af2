using System.Globalization;

namespace Talrinix.Optimizely.AIAssistant.Stores;

// SKELETON: replaced by issue 5.
public class AssistantInstructionsResolver : IAssistantInstructionsResolver
{
    public string GetInstructionsForTranslations(CultureInfo targetLanguage, CultureInfo? sourceLanguage) => throw new NotImplementedException();
}
