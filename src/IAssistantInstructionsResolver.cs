using System.Globalization;

namespace Talrinix.Optimizely.AIAssistant;

/// <summary>
/// Picks the instructions that apply to an assistant task.
/// </summary>
public interface IAssistantInstructionsResolver
{
    /// <summary>
    /// The translation instructions for the target language; empty when there are none.
    /// </summary>
    string GetInstructionsForTranslations(CultureInfo targetLanguage, CultureInfo? sourceLanguage);
}
