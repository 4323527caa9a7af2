using Talrinix.Optimizely.AIAssistant.Models;

namespace Talrinix.Optimizely.AIAssistant.Stores;

/// <summary>
/// The AI instructions the assistant can fetch, each keyed by category, name and language.
/// </summary>
public interface IAIInstructionStore
{
    IEnumerable<InstructionKey> GetAvailableInstructions();

    /// <summary>
    /// The instruction's text, or null when there is no such instruction.
    /// </summary>
    string? GetInstruction(InstructionKey key);
}
