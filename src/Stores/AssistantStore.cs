using EPiServer.Data.Dynamic;
using Talrinix.Optimizely.AIAssistant.Models;

namespace Talrinix.Optimizely.AIAssistant.Stores;

/// <summary>
/// The assistants, kept in the CMS's Dynamic Data Store.
/// </summary>
public class AssistantStore
{
    private readonly DynamicDataStore _store = DynamicDataStoreFactory.Instance.GetStore(typeof(AssistantDTO))
        ?? DynamicDataStoreFactory.Instance.CreateStore(typeof(AssistantDTO));

    public AssistantDTO? GetByName(string name) => _store.Items<AssistantDTO>().FirstOrDefault(a => a.Name == name);

    /// <summary>
    /// Inserts a new assistant, or updates the one it was loaded as (by its Id), also when renamed.
    /// </summary>
    public void Save(AssistantDTO assistant) => _store.Save(assistant);

    public IEnumerable<AssistantDTO> GetAll() => _store.Items<AssistantDTO>();
}
