using Talrinix.Optimizely.AIAssistant.Models;

namespace Talrinix.Optimizely.AIAssistant.Stores;

// SKELETON: replaced by issue 5.
public class AssistantStore
{
    public AssistantDTO? GetByName(string name) => throw new NotImplementedException();
    public void Save(AssistantDTO assistant) => throw new NotImplementedException();
    public IEnumerable<AssistantDTO> GetAll() => throw new NotImplementedException();
}
