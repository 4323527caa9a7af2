using Talrinix.Optimizely.AIAssistant.Models;

namespace Talrinix.Optimizely.AIAssistant.Stores;

// SKELETON: replaced by issue 5.
public class InstructionFileStore : IAIInstructionStore
{
    public IEnumerable<InstructionKey> GetAvailableInstructions() => throw new NotImplementedException();
    public string? GetInstruction(InstructionKey key) => throw new NotImplementedException();
}
