using System.Globalization;

namespace Talrinix.Optimizely.AIAssistant.Stores;

/// <summary>
/// Picks the instructions for a task from the AI instruction store.
/// </summary>
public class AssistantInstructionsResolver : IAssistantInstructionsResolver
{
    private readonly IAIInstructionStore _store;

    public AssistantInstructionsResolver(IAIInstructionStore store) => _store = store;

    /// <summary>
    /// The Translation instructions, each name in the target language or else language-neutral,
    /// joined by blank lines; empty when there are none.
    /// </summary>
    public string GetInstructionsForTranslations(CultureInfo targetLanguage, CultureInfo? sourceLanguage)
    {
        var instructions = _store.GetAvailableInstructions()
            .Where(k => k.Category.Equals("Translation", StringComparison.OrdinalIgnoreCase))
            .GroupBy(k => k.Name, StringComparer.OrdinalIgnoreCase)
            .Select(g => g.FirstOrDefault(k => targetLanguage.Equals(k.Language)) ?? g.FirstOrDefault(k => k.Language == null))
            .Where(k => k != null)
            .OrderBy(k => k!.Name)
            .Select(k => _store.GetInstruction(k!));
        return string.Join("\n\n", instructions);
    }
}
