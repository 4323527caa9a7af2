using Talrinix.Optimizely.AIAssistant.Models;

namespace Talrinix.Optimizely.AIAssistant.Stores;

// SKELETON: replaced by issue 5.
public class InstructionStore
{
    public void Save(InstructionsDTO instruction) => throw new NotImplementedException();
    public IEnumerable<InstructionsDTO> GetAll() => throw new NotImplementedException();
}
